/*
 * Builds the application menu at runtime from the MenuItemViewModel tree that the shell view model
 * returns. On Loaded it fills the Menu once, then rebuilds it each time the configured
 * recent-folders collection changes, with the rebuild posted to the UI thread. CreateMenuItem
 * turns each entry into a Separator or a MenuItem and recurses into sub-items. It passes the host
 * window as the command parameter, or the window and header together for parameter entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using Peltebex.ProofMate.Controls.Toast;

namespace Peltebex.ProofMate.Views.Uc;

public partial class MenuBarView : UserControl
{
    public static readonly StyledProperty<Thickness> HeaderMarginProperty =
        AvaloniaProperty.Register<MenuBarView, Thickness>(nameof(HeaderMargin));

    public static readonly StyledProperty<string?> WinTitleProperty =
        AvaloniaProperty.Register<MenuBarView, string?>(nameof(WinTitle));

    public MenuBarView()
    {
        InitializeComponent();
        this.Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // 获取 DataContext 并填充菜单
        if (DataContext is MainWindowViewModel viewModel)
        {
            // VisualRoot is a Window only when the control sits in one; otherwise window is null
            // and the commands get a null window.
            var window = this.VisualRoot as Window;
            PopulateMenu(Menu, viewModel.Shell.GetMenuItems(), window);
            // 最近打开的目录变化时重建菜单，使刚打开的项目出现在列表中。
            viewModel.Shell.Config.RecentFolders.CollectionChanged -= _recentChanged;
            // The handler is kept in a field so that the line above can detach the earlier one if
            // Loaded fires again. Post runs the rebuild on the UI thread even when the collection
            // is changed from another thread.
            _recentChanged = (_, _) => Dispatcher.UIThread.Post(() => PopulateMenu(Menu, viewModel.Shell.GetMenuItems(), window));
            viewModel.Shell.Config.RecentFolders.CollectionChanged += _recentChanged;
        }
    }

    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _recentChanged;


    private Control CreateMenuItem(MenuItemViewModel itemVm, Window window)
    {
        if (itemVm.IsSeparator)
        {
            return new Separator();
        }

        // A parameter header is a folder path: a TextBlock shows it as it is, where a string header
        // would take "_" for an access-key marker.
        var menuItem = new MenuItem { Header = itemVm.IsParameter ? new TextBlock { Text = itemVm.Header } : itemVm.Header };
        if (!string.IsNullOrEmpty(itemVm.PathIcon))
        {
            // Icon names are matched against MaterialIconKind without regard to case; a name that
            // does not parse leaves the item without an icon instead of throwing.
            if (Enum.TryParse(typeof(MaterialIconKind), itemVm.PathIcon, true, out var kind))
            {
                menuItem.Icon = new MaterialIcon { Kind = (MaterialIconKind)kind! };
            }
        }

        // 绑定命令
        if (itemVm.Command is not null)
        {
            menuItem.Command = itemVm.Command;
            // Parameter items send both the window and their header text, so one shared command
            // can tell which folder entry was chosen.
            if (itemVm.IsParameter)
                menuItem.CommandParameter = new object[] { window, itemVm.Header };
            else
                menuItem.CommandParameter = window;
        }

        // 递归创建子菜单
        if (itemVm.Items != null && itemVm.Items.Count > 0)
        {
            foreach (var subItemVm in itemVm.Items)
            {
                menuItem.Items.Add(CreateMenuItem(subItemVm, window));
            }
        }


        return menuItem;
    }

    private void PopulateMenu(Avalonia.Controls.Menu menu, IList<MenuItemViewModel> menuItems, Window window)
    {
        // Clearing first lets the method run again as a rebuild without duplicating entries.
        menu.Items.Clear();
        foreach (var itemVm in menuItems)
        {
            menu.Items.Add(CreateMenuItem(itemVm, window));
        }
    }

    public Thickness HeaderMargin
    {
        get => GetValue(HeaderMarginProperty);
        set => SetValue(HeaderMarginProperty, value);
    }

    public string? WinTitle
    {
        get => GetValue(WinTitleProperty);
        set => SetValue(WinTitleProperty, value);
    }
}
