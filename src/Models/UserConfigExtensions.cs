/*
 * Lets callers read a UserConfig value without a null check and fall back to a default, which is
 * default(T) when none is given.
 */
using System;

namespace Peltebex.ProofMate.Models;

public static class UserConfigExtensions
{
    /// <summary>
    /// 读取服务端用户配置的某一项；配置尚未取得 (null) 时返回默认值
    /// </summary>
    public static T Safe<T>(this UserConfig? config, Func<UserConfig, T> selector, T defaultValue = default!)
        => config == null ? defaultValue : selector(config);
}
