/*
 * On macOS, puts a Dock menu in place that lists up to eight recent folders from the
 * configuration, with a "clear recent" entry after them. The menu is rebuilt whenever the folder
 * collection changes. Choosing a folder brings the main window forward and sends a messenger
 * message carrying the folder path. Clearing asks for confirmation and then calls the config
 * service. Folders that share a name get their parent folder's name added to the label.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Bindings;
using CommunityToolkit.Mvvm.Messaging;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Services;

public sealed class MacDockMenuService : IMacDockMenuService
{
    private const int MaxItems = 8;

    private readonly IConfigService _configService;

    private NativeMenu? _menu;
    private Window? _mainWindow;
    /// <summary>
    /// Guards Attach against a second setup and a second CollectionChanged subscription.
    /// </summary>
    private bool _subscribed;

    public MacDockMenuService(IConfigService configService)
    {
        _configService = configService;
    }

    public void Attach(Window owner)
    {
        // On other platforms, or before an Application exists, Attach does nothing.
        if (_subscribed || !OperatingSystem.IsMacOS()) return;

        var application = Avalonia.Application.Current;
        if (application is null) return;

        try
        {
            _mainWindow = owner;
            _menu = new NativeMenu();
            Rebuild();
            NativeDock.SetMenu(application, _menu);

            _configService.Config.RecentFolders.CollectionChanged += OnRecentFoldersChanged;
            _subscribed = true;
            Console.WriteLine($"[DockMenu] Attached Dock menu with {_menu.Items.Count}");
        }
        catch (Exception ex)
        {
            // Clearing _menu on failure makes any later Rebuild a no-op.
            _menu = null;
            _mainWindow = null;
            AvaloniaLogExt.Error(ex, "Failed to attach macOS Dock menu.");
        }
    }

    public void Detach()
    {
        // Detach only stops further rebuilds; the menu already given to the Dock is left in place.
        if (!_subscribed) return;

        _configService.Config.RecentFolders.CollectionChanged -= OnRecentFoldersChanged;
        _subscribed = false;
    }

    private void OnRecentFoldersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queues the rebuild on the UI thread instead of running it inside the change
        // notification.
        Dispatcher.UIThread.Post(Rebuild);
    }

    private void Rebuild()
    {
        if (_menu is null) return;

        try
        {
            // Items are built before the menu is cleared, so an exception while building leaves
            // the old entries in place.
            var items = BuildItems(_configService.Config.RecentFolders);

            _menu.Items.Clear();

            // With no folders the menu shows only a disabled placeholder, and there is no clear
            // entry.
            if (items.Count == 0)
            {
                var emptyItem = new NativeMenuItem(MacDockLocalization.RecentEmpty)
                {
                    IsEnabled = false
                };
                _menu.Items.Add(emptyItem);
                return;
            }

            foreach (var (path, displayName) in items)
            {
                var nativeItem = new NativeMenuItem(displayName)
                {
                    CommandParameter = path
                };
                nativeItem.Click += OnOpenRecentFolder;
                _menu.Items.Add(nativeItem);
            }

            _menu.Items.Add(new NativeMenuItemSeparator());

            var clearItem = new NativeMenuItem(MacDockLocalization.ClearRecent);
            clearItem.Click += OnClearRecentFolders;
            _menu.Items.Add(clearItem);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex, "Failed to rebuild macOS Dock menu.");
        }
    }

    private static List<(string Path, string DisplayName)> BuildItems(IEnumerable<string> folderPaths)
    {
        // Blank entries are skipped before the cap, so eight non-blank paths are listed when
        // enough exist.
        var items = folderPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Take(MaxItems)
            .ToList();

        // Counts how often each folder name occurs, so that repeated names can be labelled by
        // their parent folder.
        var duplicateGroups = items
            .Select(Path.GetFileName)
            .GroupBy(name => name)
            .ToDictionary(group => group.Key, group => group.Count());

        var result = new List<(string Path, string DisplayName)>(items.Count);
        foreach (var folderPath in items)
        {
            var baseName = Path.GetFileName(folderPath);
            // A path ending in a separator has an empty file name, so its full path is used as the
            // label.
            if (string.IsNullOrEmpty(baseName)) baseName = folderPath;

            // Example: "/a/x/Photos" and "/b/y/Photos" both count 2 under "Photos", giving "Photos
            // — x" and "Photos — y".
            var displayName = duplicateGroups.TryGetValue(baseName, out var count) && count > 1
                ? $"{baseName} — {Path.GetFileName(Path.GetDirectoryName(folderPath))}"
                : baseName;

            result.Add((folderPath, displayName));
        }
        return result;
    }

    private void OnOpenRecentFolder(object? sender, EventArgs e)
    {
        // The path travels in CommandParameter; clicks from any other item or parameter type are
        // ignored.
        if (sender is not NativeMenuItem item || item.CommandParameter is not string path) return;
        OpenRecentFolder(path);
    }

    private void OpenRecentFolder(string path)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                BringToFront();
                WeakReferenceMessenger.Default.Send(new MvvmMessage(2, path));
            }
            catch (Exception ex)
            {
                AvaloniaLogExt.Error(ex, MacDockLocalization.OpenFailed);
            }
        });
    }

    private void OnClearRecentFolders(object? sender, EventArgs e)
    {
        // Fire-and-forget; ClearRecentFoldersAsync catches and logs its own exceptions.
        Dispatcher.UIThread.Post(() => _ = ClearRecentFoldersAsync());
    }

    private async Task ClearRecentFoldersAsync()
    {
        try
        {
            if (_configService.Config.RecentFolders.Count == 0) return;

            BringToFront();

            // When a host window is found, the question is shown hosted in it; otherwise a
            // standalone dialog is used.
            var result = ProjectLookup.FindHostWindow(null, null) is not null
                ? await MessageBox.ShowQuestionHostAsync(
                    MacDockLocalization.ClearRecent,
                    MacDockLocalization.ConfirmClear,
                    MessageBoxButton.YesNo)
                : await MessageBox.ShowQuestionAsync(
                    MacDockLocalization.ClearRecent,
                    MacDockLocalization.ConfirmClear,
                    MessageBoxButton.YesNo);

            // Any answer other than Yes, including closing the dialog, keeps the list.
            if (result == MessageBoxResult.Yes)
            {
                _configService.ClearRecentFolders();
            }
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex, MacDockLocalization.ClearFailed);
        }
    }

    private void BringToFront()
    {
        var window = _mainWindow;
        if (window is null) return;

        // Restores a minimized window and shows a hidden one before activating, so it actually
        // comes forward.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        window.Activate();
    }
}
