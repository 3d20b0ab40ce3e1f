using Peltebex.ProofMate.Storage.Abstractions;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 图片的页序与文件名：上下移动、单张改名、按页序统一改名。
/// </summary>
public sealed class ImageOrderService
{
    /// <summary>
    /// 与相邻页交换位置（direction 为 -1 上移、+1 下移），随后按新顺序重排 PageIndex。
    /// 已在首页/末页或找不到图片时返回 false。
    /// </summary>
    public async Task<bool> TryMoveImageAsync(IOcrRepository repository, int imageId, int direction, CancellationToken cancellationToken = default)
    {
        var images = (await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false)).ToList();
        var index = images.FindIndex(i => i.Id == imageId);
        // Math.Sign limits a move to one step, so direction 5 acts as 1.
        var target = index + Math.Sign(direction);
        if (index < 0 || direction == 0 || target < 0 || target >= images.Count)
            return false;

        (images[index], images[target]) = (images[target], images[index]);
        // Renumbers pages 0..n-1 by list position, which closes any gaps; rows whose PageIndex is
        // unchanged are not written.
        for (var i = 0; i < images.Count; i++)
        {
            if (images[i].PageIndex != i)
                await repository.UpdateImagePageIndexAsync(images[i].Id, i, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>新名称已被另一张未删除的图片占用时抛出 InvalidOperationException。</summary>
    public async Task RenameImageAsync(IOcrRepository repository, int imageId, string newFileName, CancellationToken cancellationToken = default)
    {
        // The name is normalized before the duplicate check, so both names compare in stored form.
        var fileName = ImageFileNameHelper.NormalizeForStorage(newFileName);
        var images = await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        // The image itself is excluded, so renaming it to its own current name succeeds.
        if (images.Any(i => i.Id != imageId && ImageFileNameHelper.Equals(i.FileName, fileName)))
            throw new InvalidOperationException($"已有名为「{fileName}」的图片。");
        await repository.UpdateImageFileNameAsync(imageId, fileName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>按当前页序把全部图片改名为 page_0001、page_0002……</summary>
    public async Task RenameAllByPageIndexAsync(IOcrRepository repository, CancellationToken cancellationToken = default)
    {
        var images = await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        for (var i = 0; i < images.Count; i++)
        {
            // Names follow list position, not the stored PageIndex; index 0 is passed for the
            // first page.
            await repository.UpdateImageFileNameAsync(images[i].Id, ImageFileNameHelper.GetPageFileName(i), cancellationToken).ConfigureAwait(false);
        }
    }
}
