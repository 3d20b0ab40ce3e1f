using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

public static class StringExtensions
{
    /// <summary>
    /// 随项目导出的识别结果文件的扩展名（JsonHelper 写的 OcrResult 文件）
    /// </summary>
    public static readonly HashSet<string> ReservedFileNames = new(StringComparer.OrdinalIgnoreCase) { ".jres" };

    /// <summary>
    /// value 在文本中每次出现的起始位置（不重叠）
    /// </summary>
    public static List<int> AllIndexesOf(this string text, string value, StringComparison comparison)
    {
        var indexes = new List<int>();
        if (string.IsNullOrEmpty(value))
            return indexes;

        for (int index = text.IndexOf(value, comparison); index >= 0; index = text.IndexOf(value, index + value.Length, comparison))
            indexes.Add(index);
        return indexes;
    }

    /// <summary>
    /// 藏文字母（含元音与下加字）与汉字的字数
    /// </summary>
    public static int CountTibetanAndChineseChars(this string? text)
        => text?.Count(c => IsTibetanLetter(c) || IsChinese(c)) ?? 0;

    /// <summary>
    /// 判断文本语言：含藏文为藏文，否则含汉字为汉语，否则含拉丁字母为英语；都没有时返回 defaultType。
    /// </summary>
    public static LanguageTypeEnum GetLanguageType(this string text, LanguageTypeEnum defaultType)
    {
        if (text.Any(IsTibetanLetter)) return LanguageTypeEnum.Tibetan;
        if (text.Any(IsChinese)) return LanguageTypeEnum.Chinese;
        if (text.Any(char.IsAsciiLetter)) return LanguageTypeEnum.English;
        return defaultType;
    }

    /// <summary>
    /// 把不能用于文件名的字符换成 '_'，并截短到 maxLength - reservedLength 个字符（为后缀留位置）
    /// </summary>
    public static string SanitizeFileName(this string name, int maxLength, int reservedLength)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        int limit = Math.Max(1, maxLength - reservedLength);
        return safe.Length > limit ? safe[..limit] : safe;
    }

    private static bool IsTibetanLetter(char c) => c >= '\u0F40' && c <= '\u0FBC';

    private static bool IsChinese(char c) => c >= '\u4E00' && c <= '\u9FFF';
}
