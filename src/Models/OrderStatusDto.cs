namespace Peltebex.ProofMate.Models;

public enum OrderStatusDto
{
    /// <summary>
    /// Values start at 1; zero matches no status.
    /// </summary>
    Pending = 1,           // 待审核
    AwaitingPayment = 2,   // 待支付
    Processed = 3,         // 已处理
    Shipped = 4,           // 已发货
    Delivered = 5,         // 已签收
    Completed = 6,         // 已完成
    Cancelled = 7,         // 已取消
    Refunded = 8,          // 已退款
}
