/*
 * Reacts to settings changes after a host is attached. A change to the error types reruns
 * proofing, and the underline switch draws or clears the squiggles for the current errors.
 */
using System.ComponentModel;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// 响应设置变化：错误下划线开关与拼写检查类型
/// </summary>
public sealed class WindowConfigViewModel : ViewModelBase
{
    private IWindowConfigHost? _host;

    public void AttachHost(IWindowConfigHost host)
    {
        _host = host;
        // The subscription holds this object for as long as the config lives.
        host.Config.PropertyChanged += OnConfigPropertyChanged;
    }

    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores changes raised before a host is attached.
        if (_host == null) return;

        if (e.PropertyName == nameof(AppConfig.SpellCheckTypeList))
        {
            // 错误类型变化后重新检查当前页
            _host.ProofAssist.ProofAssistCommand.Execute(null);
            return;
        }

        // Every other setting is ignored here.
        if (e.PropertyName != nameof(AppConfig.ShowErrorUnderLine))
            return;

        // Turning underlines on draws the errors already found, without proofing again.
        if (_host.Config.ShowErrorUnderLine)
            _host.EditorSession.TextMarker.CreateSquigglyUnderline(_host.ProofAssist.SpellErrors.ToArray());
        else
            _host.EditorSession.TextMarker.Clear();
    }
}
