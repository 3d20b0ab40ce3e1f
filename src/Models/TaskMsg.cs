/*
 * Record telling a caller whether to continue, and optionally a message to show.
 */
namespace Peltebex.ProofMate.Models;

public record TaskMsg(bool IsContinue, bool ShowMsg = false, string Msg = null)
{
    /// <summary>积分不足时的提示，调用方在后面接上差额。</summary>
    public const string ContinueErrorMsg = "积分不足，导入已停止，缺少积分：";
}
