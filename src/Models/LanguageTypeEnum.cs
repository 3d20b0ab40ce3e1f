using System.ComponentModel;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 多语言
/// </summary>
public enum LanguageTypeEnum
{
    /// <summary>
    /// Description holds the language code for each language.
    /// </summary>
    [Description("bo-cn")]
    Tibetan, // 藏文
    [Description("zh-hans-cn")]
    Chinese, // 汉语
    [Description("en")]
    English, // 英语
    [Description("bo-cn-zh")]
    TibetanChinese, // 藏汉
}
