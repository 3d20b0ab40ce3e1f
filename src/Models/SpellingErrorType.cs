using System.ComponentModel;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 语病类型 (拼写检查错误分类)
/// </summary>
public enum SpellingErrorType
{
    /// <summary>
    /// 错误单词 (拼写错误)
    /// </summary>
    [Description("拼写错误")]
    Misspelling,

    /// <summary>
    /// 重复单词
    /// </summary>
    [Description("重复单词")]
    DuplicateWord,

    /// <summary>
    /// 大小写错误
    /// </summary>
    [Description("大小写错误")]
    Capitalization,

    /// <summary>
    /// 语法错误
    /// </summary>
    [Description("语法错误")]
    Grammar,

    /// <summary>
    /// 标点符号错误
    /// </summary>
    [Description("标点符号错误")]
    Punctuation,

    /// <summary>
    /// 空格错误
    /// </summary>
    [Description("空格错误")]
    Whitespace,

    /// <summary>
    /// 用词不当 (语义搭配不当)
    /// </summary>
    [Description("用词不当")]
    ContextualSpelling,

    /// <summary>
    /// 数字格式错误 (如日期、数字书写不规范)
    /// </summary>
    [Description("数字格式错误")]
    NumberFormat,

    /// <summary>
    /// 专有名词错误 (如书名、人名、地名误写)
    /// </summary>
    [Description("专有名词错误")]
    ProperNoun,

    /// <summary>
    /// 注释缺失
    /// </summary>
    [Description("注释缺失")]
    MissingComment,

    /// <summary>
    /// 藏文空格错误 (藏文特定语法空格规则校对)
    /// </summary>
    [Description("藏文空格错误")]
    TibetanWhitespaceGrammar,

    /// <summary>
    /// 其他
    /// </summary>
    Other = 100,
}
