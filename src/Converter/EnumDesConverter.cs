/*
 * Two-way converter between enum values and display text. Convert returns the text from the
 * GetDescription extension, or an empty string for null or non-enum input. ConvertBack maps text
 * back to a member of the target enum by matching either a DescriptionAttribute text or the member
 * name, and returns null when nothing matches.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using System;
using System.ComponentModel;
using System.Globalization;

namespace Peltebex.ProofMate.Converter
{
    public class EnumDesConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value.GetType().IsEnum)
            {
                return ((Enum)value).GetDescription(); // 假设您使用 GetDescription 方法获取描述
            }

            return string.Empty;
        }


        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            Console.WriteLine($"{value}");
            // A nullable enum target also returns null here, because Nullable<T> does not report
            // IsEnum.
            if (value == null || targetType == null || !targetType.IsEnum)
            {
                return null; // 返回 null 或者根据需求返回默认值
            }
            string description = value.ToString() ?? string.Empty;

            // 遍历 targetType 的所有枚举成员
            foreach (var field in targetType.GetFields())
            {
                // 检查是否有 Description 特性
                if (field.IsStatic &&
                    Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute descAttr &&
                    descAttr.Description == description) // 枚举描述匹配
                {
                    return Enum.Parse(targetType, field.Name);
                }

                // 或者，如果没有 Description 特性，则直接匹配枚举名称
                if (field.IsStatic && field.Name == description)
                {
                    return Enum.Parse(targetType, field.Name);
                }
            }

            // 如果没有匹配项，则返回 null
            return null;
        }




    }
}
