using System;
using Avalonia.Controls.Notifications;

namespace Peltebex.ProofMate.Controls.NotificationShared;

/// <summary>
/// Shared notification contract for toasts.
/// </summary>
public interface IMessage
{
    NotificationType Type { get; }

    bool ShowIcon { get ;}
    
    bool ShowClose { get ;}
    
    /// <summary>
    /// Defines how long before the message is automatically dismissed.
    /// </summary>
    TimeSpan Expiration { get; }
    
    /// <summary>
    /// Optional callbacks; null means no action on click or close.
    /// </summary>
    Action? OnClick { get; }
    
    Action? OnClose { get; }
}
