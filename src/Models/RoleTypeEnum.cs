namespace Peltebex.ProofMate.Models;

/// <summary>
/// 角色等级枚举
/// </summary>
public enum RoleTypeEnum
{
    /// <summary>
    /// Role levels in ascending order.
    /// </summary>
    Normal, // 普通用户
    Vip, // PRO会员（普通会员）
    SVip, // PLUS会员（高级会员）
}
