/*
 * Lets callers raise PropertyChanged for a property either by name or by a lambda that selects it,
 * and both routes end in ObservableObject.OnPropertyChanged.
 */
using System;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 可通知对象基类：在 ObservableObject 之上提供按名称或按表达式手动触发属性变更通知。
/// </summary>
public abstract class BaseObservableObject : ObservableObject
{
    /// <summary>
    /// 触发指定属性的变更通知
    /// </summary>
    public void Raise(string propertyName) => OnPropertyChanged(propertyName);
}

public static class BaseObservableObjectExtensions
{
    /// <summary>
    /// 按表达式触发属性变更通知，例如 this.Raise(x => x.Name)
    /// </summary>
    public static void Raise<T, TProperty>(this T source, Expression<Func<T, TProperty>> property) where T : BaseObservableObject
    {
        // A conversion node appears when the selector's result type differs from the property's
        // type, and it is unwrapped here; the remaining body must be a member access, or the cast
        // below throws InvalidCastException.
        var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
        source.Raise(((MemberExpression)body).Member.Name);
    }
}
