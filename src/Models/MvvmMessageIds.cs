namespace Peltebex.ProofMate.Models;

/// <summary>
/// 跨 VM 的 <see cref="CommunityToolkit.Mvvm.Messaging.IMessenger"/> 消息载荷 ID。
/// </summary>
public static class MvvmMessageIds
{
    /// <summary>
    /// Message payload IDs must stay unique across view models.
    /// </summary>
    public const int NavigateToBackgroundTaskProject = 1;
    public const int OpenRecentProjectFromDock = 2;
}
