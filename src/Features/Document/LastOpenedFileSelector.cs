/*
 * Selects the first file to show from an in-memory list without touching UI or storage. It returns
 * null for an empty list or when no file has IsOcr set.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Document;

public static class LastOpenedFileSelector
{
    /// <summary>
    /// 选择文档打开时应首先展示的文件：优先最近打开的图片，
    /// 其次已截图未 OCR 完成的图片，最后回退到任意已截图图片。
    /// 纯逻辑，便于单元测试，不依赖 UI / 数据库。
    /// </summary>
    public static FileDataInfo? Select(IReadOnlyList<FileDataInfo> files, long? lastOpenedImageBizId)
    {
        if (files.Count == 0)
        {
            return null;
        }

        // Null, zero or negative IDs skip the lookup, and so does an ID that is absent from the
        // list.
        if (lastOpenedImageBizId is > 0)
        {
            var remembered = files.FirstOrDefault(
                f => f.ImageBizId == lastOpenedImageBizId);
            if (remembered is not null)
            {
                return remembered;
            }
        }

        return files.FirstOrDefault(f => f.IsOcr && !f.IsProcessDone)
               ?? files.FirstOrDefault(f => f.IsOcr);
    }
}
