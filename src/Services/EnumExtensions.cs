using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Peltebex.ProofMate.Services;

public static class EnumExtensions
{
    /// <summary>
    /// 该枚举类型的全部值：整数值 → Description 特性文字（无特性时用名称）
    /// </summary>
    public static Dictionary<int, string> ToValueDescriptionDictionary<T>(this T value) where T : struct, Enum
    {
        var result = new Dictionary<int, string>();
        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            result[Convert.ToInt32(field.GetValue(null))] = field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name;
        }
        return result;
    }
}
