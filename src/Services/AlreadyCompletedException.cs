/*
 * An exception type whose constructor only passes an optional message to Exception.
 */
namespace Peltebex.ProofMate.Services;

/// <summary>
/// 后台任务发现工作已完成时抛出，任务按“已完成”处理
/// </summary>
public sealed class AlreadyCompletedException : Exception
{
    public AlreadyCompletedException(string? message = null) : base(message)
    {
    }
}
