/*
 * Resolves the background task manager from the running App's service container, for code that
 * cannot receive it by injection.
 */
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 从应用的依赖注入容器取得共享服务（供无法注入的地方使用）
/// </summary>
public static class AppServices
{
    /// <summary>
    /// The lookup runs on every access. It throws if the current application is not an App with
    /// Services set, or if no manager is registered.
    /// </summary>
    public static IBackgroundTaskManager BackgroundTasks
        => ((App)Application.Current!).Services!.GetRequiredService<IBackgroundTaskManager>();
}
