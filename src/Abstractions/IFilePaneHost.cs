/*
 * Lets the file list toolbar call back into its host to run OCR, reload files, and prompt for a
 * file name.
 */
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 文件列表工具栏等子模块回调用宿主的最小契约。
/// </summary>
public interface IFilePaneHost
{
    Task RunOcrAsync();

    Task ReloadOpenFileAsync(bool reopen = true);

    Task ReloadFileListAsync();

    Task<string?> PromptFileNameAsync(string title, string defaultFileName);
}
