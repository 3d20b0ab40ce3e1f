/*
 * Tests the composed main window. The App's own container is used to check the panes, that every
 * menu entry has a command, theme switching and full screen. ComposeWithOwnConfig builds a
 * container with a config file of its own, which is used to check that the editor follows the
 * configured font and that the toolbar's status group stops before the last-edit text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Styling;
using AvaloniaEdit;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Search.Views;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Views.Uc;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void ComposedWindow_ShowsItsPanes_EveryMenuItemReachesACommand_AndThemeAndFullScreenSwitch()
    {
        // The App built the container in OnFrameworkInitializationCompleted, as at a real start.
        var services = ((App)Application.Current!).Services!;
        var main = services.GetRequiredService<MainWindowViewModel>();
        services.GetRequiredService<IMainWindowComposition>().Wire(main);
        var window = services.GetRequiredService<MainWindow>();
        window.Show();

        Assert.NotNull(window.FindControl<TextEditor>("TextEditor"));
        Assert.NotNull(window.FindControl<SearchPaneView>("SearchPaneView")?.MyTreeGridControl);
        Assert.NotNull(main.EditorSession.TextMarker);

        // Separators are dropped and items with children are recursed into, so only the leaf
        // entries are checked for a command.
        static IEnumerable<MenuItemViewModel> Leaves(IEnumerable<MenuItemViewModel> items) =>
            items.Where(i => !i.IsSeparator).SelectMany(i => i.Items is { Count: > 0 } ? Leaves(i.Items) : [i]);
        // The entry with this header is left out of the command check.
        var leaves = Leaves(main.Shell.GetMenuItems()).Where(i => i.Header != "最近打开的目录").ToList();
        Assert.NotEmpty(leaves);
        Assert.All(leaves, item => Assert.NotNull(item.Command));

        // On each of three switches, the requested theme variant must follow the config's
        // ThemeMode: Light and Dark map directly and any other mode maps to Default.
        for (var i = 0; i < 3; i++)
        {
            main.Shell.SwitchThemeCommand.Execute(null);
            var expected = main.Config.ThemeMode switch
            {
                Models.ThemeModeEnum.Light => ThemeVariant.Light,
                Models.ThemeModeEnum.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
            Assert.Equal(expected, Application.Current!.RequestedThemeVariant);
        }

        // The toolbar's full-screen button, beside the theme button.
        var fullScreen = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "全屏");
        fullScreen.Command!.Execute(fullScreen.CommandParameter);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        window.Close();
    }

    // A container of the program's own, with its own config file, wired as at a real start.
    private static (MainWindowViewModel Main, MainWindow Window) ComposeWithOwnConfig()
    {
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        // A temporary config file keeps this test's settings apart from others.
        services.AddSingleton<IConfigStore>(new FileConfigStore(AccountTestKit.TempConfigPath()));
        var provider = services.BuildServiceProvider();
        var main = provider.GetRequiredService<MainWindowViewModel>();
        provider.GetRequiredService<IMainWindowComposition>().Wire(main);
        return (main, provider.GetRequiredService<MainWindow>());
    }

    [AvaloniaFact]
    public void Editor_TakesTheFontChosenInSettings()
    {
        var (main, window) = ComposeWithOwnConfig();
        var editor = window.FindControl<TextEditor>("TextEditor")!;

        main.Config.FontFamily = "DejaVu Serif";

        // The font change reaches the editor even though the window was never shown.
        Assert.Equal("DejaVu Serif", editor.FontFamily.FamilyNames[0]);
    }

    [AvaloniaFact]
    public void Toolbar_StatusGroup_StopsShortOfTheLastEditTime_AtTheOpeningSize()
    {
        var (_, window) = ComposeWithOwnConfig();
        window.Show();
        var toolbar = window.GetLogicalDescendants().OfType<ToolbarView>().Single();

        // The status text and last-edit time are set directly, and the layout is updated before
        // positions are measured.
        toolbar.StatusText = "L: 3  Col: 1  Sel: 1 | 58,56";
        toolbar.LastEditTime = new DateTime(2026, 12, 14, 6, 29, 0);
        window.UpdateLayout();

        // Gives a visual's left edge in toolbar coordinates.
        double Left(Visual v) => v.TranslatePoint(default, toolbar)!.Value.X;
        var texts = toolbar.GetVisualDescendants().OfType<TextBlock>().ToList();
        // Finds the last-edit text as the toolbar formats it from the time set above.
        var lastEdit = texts.Single(t => t.Text == "最后编辑：2026-12-14 06:29");
        var status = texts.Single(t => t.Text == toolbar.StatusText);
        // The status text's parent panel is the group; it must clip, and both it and the status
        // text must end at or before the left edge of the last-edit text.
        var group = (Panel)status.Parent!;
        Assert.True(group.ClipToBounds);
        Assert.True(Left(group) + group.Bounds.Width <= Left(lastEdit));
        Assert.True(Left(status) + status.Bounds.Width <= Left(lastEdit));
        window.Close();
    }
}
