/*
 * Hides the activity log on export only when the server allows deletion and the user's setting
 * also asks for it.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Export;

/// <summary>
/// 导出时是否去掉工作日志：用户勾选了删除可分析数据，且服务端允许删除
/// </summary>
public static class ActivityLogPolicy
{
    public static bool ShouldHide(AppConfig config, bool canDeleteActivityLog)
        => canDeleteActivityLog && config.DeleteAnalyzableDataOnExport;
}
