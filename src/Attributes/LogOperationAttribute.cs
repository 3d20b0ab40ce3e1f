using System;

namespace Peltebex.ProofMate.Attributes;

/// <summary>
/// 用于标记需要记录操作日志的方法
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class LogOperationAttribute : Attribute
{
    /// <summary>
    /// 获取操作名称
    /// </summary>
    public string OperationName { get; }

    /// <summary>
    /// 初始化LogOperationAttribute的新实例
    /// </summary>
    /// <param name="operationName">操作名称</param>
    public LogOperationAttribute(string operationName)
    {
        // At most one per method. OperationName is stored as given, including null or empty.
        OperationName = operationName;
    }
}
