/*
 * Builds the dependency-injection container once the framework is ready and then runs startup in a
 * fixed order. The container's ConfigService is published as the static instance, and stale
 * temporary files are cleaned. The configured theme is applied and re-applied on later changes. On
 * a classic desktop lifetime the main view model is wired before the main window is resolved. A
 * shutdown request runs the temp cleanup and then detaches the dock menu. ConfigureServices
 * registers shared services and main-window view models as singletons, and dialog view models and
 * views as transients.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Analytics;
using Peltebex.ProofMate.Features.BackgroundTasks.Views;
using Peltebex.ProofMate.Features.Dialogs;
using Peltebex.ProofMate.Features.Document;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Export;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.Ocr;
using Peltebex.ProofMate.Features.Project;
using Peltebex.ProofMate.Features.Project.Merge;
using Peltebex.ProofMate.Features.Project.Split;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Search;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Features.SystemParam;
using Peltebex.ProofMate.Features.Update;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage;

namespace Peltebex.ProofMate;

public partial class App : Application
{
    /// <summary>
    /// 依赖注入容器
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        // Loads the XAML paired with this class before any service or window is created.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        // Services stays null until this line, so nothing may resolve from it before the container
        // is built.
        this.Services = services.BuildServiceProvider();

        // Hands the container's own ConfigService singleton to the static setter, so code that
        // reaches it statically and code that gets it injected share one object.
        ConfigService.SetInstance(this.Services.GetRequiredService<ConfigService>());
        var tempCleanup = this.Services.GetRequiredService<IAppTempCleanupService>();
        // Leftovers from an earlier run are removed before any window exists.
        tempCleanup.CleanupStaleOnStartup();
        var theme = this.Services.GetRequiredService<IThemeService>();
        var config = this.Services.GetRequiredService<IConfigService>().Config;
        // The theme is applied once here, and the handler below re-applies it only when ThemeMode
        // changes on this config object; other property changes are ignored.
        theme.Apply(config.ThemeMode);
        config.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppConfig.ThemeMode)) theme.Apply(config.ThemeMode);
        };

        // Only the classic desktop lifetime gets a main window; under any other lifetime startup
        // stops after services and theme.
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var main = this.Services.GetRequiredService<MainWindowViewModel>();
            // Wiring runs before MainWindow is resolved, so the window is created against an
            // already wired view model.
            this.Services.GetRequiredService<IMainWindowComposition>().Wire(main);
            desktop.MainWindow = this.Services.GetRequiredService<MainWindow>();
            // On shutdown the temp files are cleaned first, and the dock menu is detached after
            // that cleanup has been awaited.
            desktop.ShutdownRequested += async (_, _) =>
            {
                await tempCleanup.CleanupOnShutdownAsync();
                this.Services.GetRequiredService<IMacDockMenuService>().Detach();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// 注册程序的服务与视图模型
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services)
    {
        // 服务
        services.AddSingleton<IUiDispatcher, UiDispatcher>();
        // FileConfigStore is built by this factory lambda rather than by the container's
        // constructor injection.
        services.AddSingleton<IConfigStore>(_ => new FileConfigStore());
        services.AddSingleton<IUserConfigApi, UserConfigApi>();
        services.AddSingleton<ConfigService>();
        services.AddSingleton<IConfigService>(sp => sp.GetRequiredService<ConfigService>());
        // This client comes from the parameterless constructor; ApiClient builds a separate
        // HttpApiClient of its own, so two instances exist.
        services.AddSingleton<IHttpApiClient>(_ => new HttpApiClient());
        services.AddSingleton<UserPointsService>();
        services.AddSingleton<PromotionsService>();
        services.AddSingleton<DialogViewRegistry>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IBackgroundTaskManager, BackgroundTaskManager>();
        services.AddSingleton<ILogService, LogService>();
        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<IOcrEngine, OcrEngine>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IAppShutdownService, AppShutdownService>();
        services.AddSingleton<IAppTempCleanupService, AppTempCleanupService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<IToastService>(sp => sp.GetRequiredService<ToastService>());
        services.AddSingleton<SearchTreeNavigator>();
        services.AddSingleton<ISearchTreeNavigator>(sp => sp.GetRequiredService<SearchTreeNavigator>());
        services.AddSingleton<IMacDockMenuService, MacDockMenuService>();
        services.AddSingleton<ExportService>();
        services.AddSingleton<IMainWindowComposition, MainWindowComposition>();
        services.AddSingleton<IMainWindowUiBootstrapper, MainWindowUiBootstrapper>();
        services.AddProofMateStorage();

        // 主窗口与各功能视图模型
        services.AddSingleton<AppShellViewModel>();
        services.AddSingleton<FilePaneViewModel>();
        services.AddSingleton<EditorViewModel>();
        services.AddSingleton<SearchViewModel>();
        services.AddSingleton<ProofAssistViewModel>();
        services.AddSingleton<ExportViewModel>();
        services.AddSingleton<DocumentWorkflowViewModel>();
        services.AddSingleton<BackgroundOcrViewModel>();
        services.AddSingleton<ProjectFolderViewModel>();
        services.AddSingleton<ProjectSessionViewModel>();
        services.AddSingleton<ApplicationCommandsViewModel>();
        services.AddSingleton<ImageViewerViewModel>();
        services.AddSingleton<WindowConfigViewModel>();
        services.AddSingleton<ToolbarViewModel>();
        // As a singleton, the view model wired at startup is the same instance that every later
        // resolve returns.
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();

        // 对话框
        services.AddTransient<LoginViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<BuyDialogViewModel>();
        services.AddTransient<UserInfoDialogViewModel>();
        services.AddTransient<PointsLogDialogViewModel>();
        services.AddTransient<UpdateViewModel>();
        services.AddTransient<ParagraphInitDialogViewModel>();
        services.AddTransient<ProjectSplitViewModel>();
        services.AddTransient<ProjectMergeViewModel>();
        services.AddTransient<AnalyticsViewModel>();
        services.AddTransient<Features.Analytics.Views.AnalyticsView>();
        services.AddTransient<BackTaskView>();
    }
}
