namespace Peltebex.ProofMate.Models;

/// <summary>
/// 用户信息记录类，用于存储用户名字和用户ID的字符串
/// </summary>
/// <param name="Name">用户名字</param>
/// <param name="IdString">用户ID字符串</param>
public record UserInfo(string Name, string IdString);
