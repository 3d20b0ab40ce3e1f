using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace Peltebex.ProofMate;

public partial class App : Application
{
    /// <summary>
    /// 依赖注入容器
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        this.Services = services.BuildServiceProvider();

        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Window { Title = "ProofMate", Width = 1280, Height = 800 };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// 注册程序的服务与视图模型
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services)
    {
    }
}
