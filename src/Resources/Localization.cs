/*
 * Looks up interface text by dotted key in a fixed table, with Tr._ as a shorter way to call it.
 */
namespace Peltebex.ProofMate;

/// <summary>
/// 按键取界面文字（请求错误、对比工具提示）
/// </summary>
public static class LocalizationService
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Request.Error.Undefined"] = "请求失败，未知错误",
        ["DiffTools.Tip.LoadPreviousFile"] = "已是第一处差异，再次点击加载上一个文件",
        ["DiffTools.Tip.PreviousChange"] = "上一处差异",
        ["DiffTools.Tip.LoadNextFile"] = "已是最后一处差异，再次点击加载下一个文件",
        ["DiffTools.Tip.NextChange"] = "下一处差异",
    };

    /// <summary>
    /// An unknown key is returned unchanged, so a missing entry shows the key itself instead of
    /// throwing; a null key makes the dictionary lookup throw.
    /// </summary>
    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}

/// <summary>
/// <see cref="LocalizationService"/> 的简写
/// </summary>
public static class Tr
{
    public static string _(string key) => LocalizationService.T(key);
}
