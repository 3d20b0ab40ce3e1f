/*
 * Hex color strings for toast backgrounds, one per message kind (info, success, warning, danger),
 * plus a light tint.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>
/// 提示颜色（ToastWindowView 按提示类型取背景色）。
/// </summary>
public static class SvgIcons
{
    public const string InfoPrimaryColor = "#0077FA";
    public const string SuccessPrimaryColor = "#3BB346";
    public const string WarningPrimaryColor = "#FC8800";
    public const string DangerPrimaryColor = "#F93920";
    public const string PrimaryColorLight = "#EAF5FF";
}
