/*
 * Drives the main window shell. It builds the window title from a fixed base title, a review-mode
 * suffix, the open project and file, and the user name. It also builds the top menu tree, mixing
 * commands from the attached host with commands defined here, and tracks window state to manage
 * full screen and the header margin. It cycles the theme and re-raises the theme class whenever
 * Config reports a ThemeMode change. AttachHost must run before the menu or project commands can
 * do anything: GetMenuItems returns an empty list until then, and EnsureHost throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Analytics.Views;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Shell;

public partial class AppShellViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies Config, which is read for the title, recent folders and theme, and
    /// ClearSessionAsync, which is used at logout.
    /// </summary>
    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Null until AttachHost is called. Each method either returns early on null, uses the
    /// null-conditional operator, or goes through EnsureHost.
    /// </summary>
    private IAppShellHost? _host;
    /// <summary>
    /// Built once in the constructor. RefreshTitle starts from it on every call, so suffixes never
    /// pile up.
    /// </summary>
    private readonly string _baseWindowTitle;

    /// <summary>
    /// On macOS the left margin is 65, elsewhere 5. This value is restored whenever the window
    /// leaves full screen.
    /// </summary>
    private static readonly Thickness DefaultHeaderMargin = OperatingSystem.IsMacOS() ? new Thickness(65, 0, 0, 0) : new Thickness(5, 0, 0, 0);

    [ObservableProperty] private Thickness _headerMargin = DefaultHeaderMargin;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullScreenToolTip))]
    private bool _isFullScreen;
    [ObservableProperty] private string _winTitle = string.Empty;
    [ObservableProperty] private bool _isReviewMode;

    /// <summary>
    /// Holds the last Normal or Maximized state. Full screen never overwrites it, so it is the
    /// state to return to when leaving full screen.
    /// </summary>
    private WindowState _preFullScreenState;
    /// <summary>
    /// Holds the state seen by the previous WindowStateChanged call, which the full-screen
    /// detection helper compares against.
    /// </summary>
    private WindowState _lastWindowState;

    public AppShellViewModel(IConfigService configService, IDialogService dialogs)
    {
        _configService = configService;
        _dialogs = dialogs;
        _baseWindowTitle = "校对宝 ProofMate2 " + $"{MachineIdentifier.AppVersion}";

        // ThemeModeClass has no backing field, so its change notice must come from this
        // subscription to Config.
        Config.PropertyChanged += HandleConfigPropertyChanged;
        // No host exists yet, so the first title is only the base title.
        RefreshTitle();
    }

    public string FullScreenToolTip => IsFullScreen ? "退出全屏" : "全屏";
    public AppConfig Config => _configService.Config;
    /// <summary>
    /// Derived on each read from Config.ThemeMode. The view learns of changes only through
    /// HandleConfigPropertyChanged.
    /// </summary>
    public string ThemeModeClass => ThemeModeStyles.GetClass(Config.ThemeMode);

    private void HandleConfigPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Other config properties are ignored here, because only ThemeMode affects ThemeModeClass.
        if (args.PropertyName == nameof(AppConfig.ThemeMode))
        {
            OnPropertyChanged(nameof(ThemeModeClass));
        }
    }

    public void AttachHost(IAppShellHost host)
    {
        _host = host;
    }

    public void RefreshTitle()
    {
        // Example: with review mode on, project "P", file "a.jpg" and user "U", the title becomes
        // base + "(复核模式) - P | a.jpg(U)". With a blank project name, the " | " part is dropped.
        WinTitle = IsReviewMode ? _baseWindowTitle + "(复核模式)" : _baseWindowTitle;
        var selectedFile = _host?.Files.SelectedFile;
        if (selectedFile != null)
        {
            // The null-forgiving operator holds because selectedFile can only be non-null when
            // _host was non-null.
            var display = string.IsNullOrWhiteSpace(_host!.CurrentProjectName)
                ? selectedFile.FileName
                : _host.CurrentProjectName + " | " + selectedFile.FileName;
            WinTitle = $"{WinTitle} - {display}({Config.UserName})";
        }
    }

    public void CheckReviewMode()
    {
        // Without a host, both IsReviewMode and the title are left as they are.
        if (_host == null) return;
        var path = EnsureHost().Files.CurrentFolderPath;
        // Review mode is on only when a file named "review" exists in the current folder. An empty
        // or null folder path gives false without touching the disk.
        IsReviewMode = !string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "review"));
        RefreshTitle();
    }

    public void SetReviewMode(bool isReviewMode)
    {
        IsReviewMode = isReviewMode;
        RefreshTitle();
    }

    public List<MenuItemViewModel> GetMenuItems()
    {
        // Returning here keeps the EnsureHost calls below from throwing before a host is attached.
        if (_host == null) return new List<MenuItemViewModel>();

        // Built before the tree, one item per path in Config.RecentFolders, kept in the same
        // order. An empty list yields an empty submenu.
        var recentFolders = Config.RecentFolders.Select(CreateRecentFolderItem).ToList();

        // A new tree with six top-level entries is built on every call. Separators are items with
        // IsSeparator set and no command.
        return
        [
            new MenuItemViewModel
            {
                // The first group mixes host commands with CloseCurrentProjectCommand and
                // LoginOutCommand, which are generated from methods in this class.
                Header = "新项目",
                PathIcon = Constant.open,
                Items =
                [
                    new MenuItemViewModel
                    {
                        Header = "从文件夹创建",
                        Command = EnsureHost().OpenNewFolderCommand,
                        PathIcon = Constant.folder
                    },
                    new MenuItemViewModel
                    {
                        Header = "从图片创建",
                        Command = EnsureHost().OpenNewImageCommand,
                        PathIcon = Constant.image
                    },
                    new MenuItemViewModel
                    {
                        Header = "从PDF创建",
                        Command = EnsureHost().OpenNewPdfCommand,
                        PathIcon = Constant.pdf
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "复核包",
                        Command = EnsureHost().OpenReviewZipFileCommand,
                        PathIcon = Constant.zip
                    },
                    new MenuItemViewModel
                    {
                        Header = "本地项目ZIP文件",
                        Command = EnsureHost().OpenProjectZipFileCommand,
                        PathIcon = Constant.zip
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "关闭项目",
                        Command = CloseCurrentProjectCommand,
                        PathIcon = Constant.close
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "拆分项目",
                        Command = EnsureHost().SplitProjectCommand,
                        PathIcon = Constant.copy
                    },
                    new MenuItemViewModel
                    {
                        Header = "合并项目",
                        Command = EnsureHost().MergeProjectCommand,
                        PathIcon = Constant.serverTransfer
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "最近打开的目录",
                        Command = null,
                        Items = recentFolders,
                        PathIcon = Constant.clock
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "用户信息",
                        Command = EnsureHost().ShowUserInfoCommand,
                        PathIcon = Constant.user
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = "退出登录",
                        Command = LoginOutCommand,
                        PathIcon = Constant.logout
                    }
                ]
            },
            new MenuItemViewModel
            {
                Header = TextTable.qda(),
                PathIcon = TextTable.qdb(),
                Items =
                [
                    new MenuItemViewModel
                    {
                        // Headers and icons in this and later groups come from TextTable methods,
                        // but the commands they wire up are named plainly.
                        Header = TextTable.qdc(),
                        Command = EnsureHost().ExportTextCommand,
                        PathIcon = TextTable.qdd()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qde(),
                        Command = EnsureHost().ExportSingleTextCommand,
                        PathIcon = TextTable.qdf()
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdg(),
                        Command = EnsureHost().ExportWordCommand,
                        PathIcon = TextTable.qdh()
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdi(),
                        Command = EnsureHost().ExportReviewDataCommand,
                        PathIcon = TextTable.qdj()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdk(),
                        Command = EnsureHost().ExportProjectDataCommand,
                        PathIcon = TextTable.qdl()
                    }
                ]
            },
            new MenuItemViewModel
            {
                Header = TextTable.qdm(),
                PathIcon = TextTable.qdn(),
                Command = EnsureHost().ShowTaskDetailCommand
            },
            new MenuItemViewModel
            {
                Header = TextTable.qdo(),
                PathIcon = TextTable.qdp(),
                Command = EnsureHost().OpenSettingsCommand
            },
            new MenuItemViewModel
            {
                Header = TextTable.omu(),
                PathIcon = TextTable.qdq(),
                Items =
                [
                    new MenuItemViewModel
                    {
                        // These help-style entries use commands generated in this class, apart
                        // from the last, which comes from the host.
                        Header = TextTable.qdr(),
                        Command = OpenCustomerServiceCommand,
                        PathIcon = TextTable.qds()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdt(),
                        Command = OpenOfficialWebsiteCommand,
                        PathIcon = TextTable.qdu()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdv(),
                        Command = OpenContactUsCommand,
                        PathIcon = TextTable.qdw()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdx(),
                        Command = OpenOtherProductsCommand,
                        PathIcon = TextTable.qdy()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.qdz(),
                        Command = OpenLogPathCommand,
                        PathIcon = TextTable.qea()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.ogv(),
                        Command = OpenAnalyticsCommand,
                        PathIcon = TextTable.qeb()
                    },
                    new MenuItemViewModel
                    {
                        Header = TextTable.nrg(),
                        Command = EnsureHost().CheckUpdateCommand,
                        PathIcon = TextTable.qec()
                    }
                ]
            },
            new MenuItemViewModel
            {
                Header = TextTable.ois(),
                PathIcon = TextTable.qed(),
                Command = EnsureHost().BuyCommand
            }
        ];
    }

    [RelayCommand]
    private async Task CloseCurrentProject()
    {
        if (_host == null) return;
        var host = EnsureHost();
        // The confirmation is shown only when a folder is open or files are loaded; otherwise the
        // command does nothing.
        if (!string.IsNullOrEmpty(host.Files.CurrentFolderPath) || host.Files.FileList.Count > 0)
        {
            var result = await MessageBox.ShowQuestionHostAsync("关闭项目", "退出项目后，本次校对的数据将被丢弃，确定要关闭项目吗？", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // Background tasks are cancelled before the host closes the session, so none keep
                // running against the closed project.
                await AppServices.BackgroundTasks.CancelAllTasksAsync();
                await host.CloseProjectSessionAsync();
                SetReviewMode(false);
                RefreshTitle();
            }
        }
    }

    [RelayCommand]
    private async Task LoginOut(Window? win)
    {
        // Declining the prompt leaves everything unchanged.
        var result = await MessageBox.ShowQuestionHostAsync("退出登录", "确定要退出本次登录吗？", MessageBoxButton.YesNo);
        if (result == MessageBoxResult.Yes)
        {
            // Tasks are cancelled first, then any project session is closed, then the stored
            // session is cleared, the title is refreshed and finally the login view is shown.
            await AppServices.BackgroundTasks.CancelAllTasksAsync();

            if (_host != null)
            {
                await _host.CloseProjectSessionAsync();
                SetReviewMode(false);
            }

            // Runs even when no host is attached, so the session is cleared in either case.
            await _configService.ClearSessionAsync();
            RefreshTitle();

            if (_host != null)
            {
                await _host.ShowLoginAsync();
            }
        }
    }

    [RelayCommand]
    private void Exit(Window? win)
    {
        win.Close();
    }

    [RelayCommand]
    private void OpenAnalytics()
    {
        _dialogs.ShowIndependent<AnalyticsView>();
    }

    [RelayCommand]
    private void OpenLogPath()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Only the current day's folder is opened. Its name is the two-digit year, month and day
        // with Chinese unit characters, followed by 日志, placed under ApplicationData,
        // Constant.lilyData and Constant.log. Without a host, nothing opens.
        var logPath = Path.Combine(appDataPath, Constant.lilyData, Constant.log, $"{DateTime.Now:yy年MM月dd号}日志");
        _host?.OpenDirectory(logPath);
    }

    [RelayCommand]
    private void OpenCustomerService()
    {
        // The URL is read from the live config at click time, so a changed config value takes
        // effect without rebuilding the menu.
        CustomerServiceLink.Open(_configService.Config.CustomerServiceUrl);
    }

    [RelayCommand]
    private void OpenOfficialWebsite()
    {
        // UseShellExecute is needed so the operating system opens the target with its default
        // handler instead of trying to run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Constant.officialWebsite) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenContactUs()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Constant.contactUs) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenOtherProducts()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Constant.otherProducts) { UseShellExecute = true });
    }

    [RelayCommand]
    private void WindowStateChanged(Window? win)
    {
        var currentState = win.WindowState;
        // Set before the detection check, so the full-screen flag and tooltip follow the window
        // even when the state is reverted below.
        IsFullScreen = currentState == WindowState.FullScreen;

        // When the helper returns true, the window is put back to the saved non-full-screen state.
        // The return then skips the margin update and leaves _lastWindowState unchanged for this
        // pass.
        if (WindowStateHelper.detectionState(currentState, _lastWindowState, _preFullScreenState))
        {
            win.WindowState = _preFullScreenState;
            return;
        }

        switch (currentState)
        {
            // Normal and Maximized both record themselves as the state to return to and restore
            // the platform margin.
            case WindowState.Normal:
                _preFullScreenState = WindowState.Normal;
                HeaderMargin = DefaultHeaderMargin;
                break;
            case WindowState.Maximized:
                _preFullScreenState = WindowState.Maximized;
                HeaderMargin = DefaultHeaderMargin;
                break;
            // Full screen uses a fixed margin of 5 on every platform and does not touch
            // _preFullScreenState. States not listed here, such as Minimized, change neither the
            // margin nor the saved state.
            case WindowState.FullScreen:
                HeaderMargin = new Thickness(5, 0, 0, 0);
                break;
        }

        // Recorded after the switch, so the next call compares against this state.
        _lastWindowState = currentState;
    }

    [RelayCommand]
    private void ToggleFullScreen(Window? win)
    {
        if (win == null) return;
        // The helper chooses the new state from the current state and the saved non-full-screen
        // state. WindowStateChanged then handles the resulting change.
        win.WindowState = WindowStateHelper.toggleState(win.WindowState, _preFullScreenState);
    }

    [RelayCommand]
    private void SwitchTheme()
    {
        // Cycles Auto to Light to Dark and back to Auto. Any value other than Auto or Light, Dark
        // included, falls through to Auto.
        Config.ThemeMode = Config.ThemeMode switch
        {
            ThemeModeEnum.Auto => ThemeModeEnum.Light,
            ThemeModeEnum.Light => ThemeModeEnum.Dark,
            _ => ThemeModeEnum.Auto
        };
    }

    /// <summary>
    /// Throws InvalidOperationException when called before AttachHost. Callers either guard against
    /// a null host first or accept the throw.
    /// </summary>
    private IAppShellHost EnsureHost() => _host ?? throw new InvalidOperationException("Shell host has not been attached.");

    /// <summary>
    /// Every recent-folder item shares the host's OpenHisDataFolderCommand and shows the folder
    /// path as its wrapped header.
    /// </summary>
    private MenuItemViewModel CreateRecentFolderItem(string path)
    {
        return new MenuItemViewModel
        {
            Header = path,
            Command = EnsureHost().OpenHisDataFolderCommand,
            PathIcon = Constant.hisData,
            IsParameter = true,
            WrapHeader = true
        };
    }
}
