namespace Bindings;

internal static class TextLineMap
{
    /// <summary>
    /// 按行拆分，"\r\n" 与单独的 '\r' 都算换行；空文本为零行，与没有行 ID 的空文档一致。
    /// </summary>
    public static string[] SplitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return [];

        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    }
}
