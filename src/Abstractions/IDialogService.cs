using Avalonia.Controls;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 窗口/对话框服务接口
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// 关闭指定ViewModel对应的窗口
    /// </summary>
    void Close<TViewModel>(object? result = null) where TViewModel : class;
    
    /// <summary>
    /// 关闭指定类型的窗口
    /// </summary>
    void CloseByWindow<T>() where T : Window;
    
    /// <summary>
    /// 显示对话框并等待结果
    /// </summary>
    /// <typeparam name="TViewModel">ViewModel类型</typeparam>
    /// <typeparam name="T">窗口类型</typeparam>
    /// <param name="viewModel">ViewModel实例（可选，为null时自动创建）</param>
    /// <param name="showOnMain">是否在主窗口上显示</param>
    /// <returns>对话框结果</returns>
    Task<T?> ShowDialogAsync<TViewModel, T>(TViewModel? viewModel = null, bool showOnMain = true) where TViewModel : class;
    
    /// <summary>
    /// 显示指定类型的窗口
    /// </summary>
    void Show<T>() where T : Window;
    
    /// <summary>
    /// 以独立窗口显示，不依赖 ViewModel（设为主窗口的子窗口，但由 WindowManager 统一管理生命周期）
    /// </summary>
    /// <typeparam name="T">窗口类型</typeparam>
    void ShowIndependent<T>() where T : Window;
}
