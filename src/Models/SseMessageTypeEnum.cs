namespace Peltebex.ProofMate.Models;

/// <summary>
/// SSE 消息类型枚举
/// </summary>
public enum SseMessageTypeEnum
{
    // 连接成功
    Connected = 1,
    // 客户端连接成功发系统消息告诉客户端心跳时间间隔
    Heartbeat = 2,

    // 正式消息
    // 普通消息
    Normal = 3,
    // 通知公告
    Notice = 4,
    // 系统提示消息
    BizPush = 5,
    // 登录认证
    Auth = 6,
}
