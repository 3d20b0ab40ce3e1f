namespace Peltebex.ProofMate.Models;

/// <summary>
/// OcrWord.LanguageType 的取值，与 <see cref="LanguageTypeEnum"/> 的语言代码一致。
/// </summary>
public static class LanguageType
{
    public const string Chinese = "zh-hans-cn";

    public const string English = "en";
}
