using System.Globalization;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 在两个工程之间按 ImageBizId 复制整页数据：图片、文本、流程状态、基线、修订历史和活动日志。
/// </summary>
public static class ProjectMergeImageCopier
{
    /// <summary>目标工程的下一个页序号，空工程从 0 开始。</summary>
    public static async Task<int> GetNextPageIndexAsync(
        IOcrRepository repository,
        CancellationToken cancellationToken = default)
    {
        var images = await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        // Max plus one, not the count: pages 0, 1 and 5 give 6.
        return images.Count == 0 ? 0 : images.Max(static i => i.PageIndex) + 1;
    }

    /// <summary>把源工程中的一页插入目标工程的 pageIndex 位置。</summary>
    public static async Task CopyBundleAsync(
        IOcrRepository source,
        IOcrRepository target,
        long imageBizId,
        int pageIndex,
        bool isLock,
        CancellationToken cancellationToken = default)
    {
        // A missing source page throws before anything is written to the target.
        var image = await source.GetImageByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"导入工程中未找到图片 {imageBizId}。");
        var text = await source.GetTextByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        var workflow = await source.GetWorkflowByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        var baseline = await source.GetTextBaselineByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        var revisions = await source.GetTextRevisionsByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        var changes = new List<IReadOnlyList<EditTextLineChangeRecord>>(revisions.Count);
        foreach (var revision in revisions)
        {
            changes.Add(await source.GetTextLineChangesAsync(revision.Id, cancellationToken).ConfigureAwait(false));
        }

        var logs = await source.GetActivityLogsByImageBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);

        image.PageIndex = pageIndex;
        image.IsLock = isLock;
        // The copy is always written live, even if the source row was soft-deleted.
        image.IsDeleted = false;

        // 源数据先全部读出，再在目标工程的一个事务里写入，失败时目标工程不留半页数据
        await target.ExecuteInTransactionAsync(async token =>
        {
            // Upserts by ImageBizId, so the page keeps its business id across projects.
            await target.UpsertImageByBizIdAsync(image, token).ConfigureAwait(false);
            if (text is not null)
            {
                await target.SaveTextByBizIdAsync(text, token).ConfigureAwait(false);
            }

            if (workflow is not null)
            {
                await target.SaveWorkflowAsync(workflow, token).ConfigureAwait(false);
            }

            if (baseline is not null)
            {
                await target.UpsertTextBaselineAsync(baseline, token).ConfigureAwait(false);
            }

            for (var i = 0; i < revisions.Count; i++)
            {
                // 修订在目标工程中得到新的 Id，行变更改挂到新 Id 上
                var revisionId = await target.InsertTextRevisionAsync(revisions[i], token).ConfigureAwait(false);
                foreach (var change in changes[i])
                {
                    // This overwrites RevisionId on the source's change records in memory.
                    change.RevisionId = revisionId;
                    await target.InsertTextLineChangeAsync(change, token).ConfigureAwait(false);
                }
            }

            await target.AddActivityLogBatchAsync(logs, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 用源工程的一页覆盖目标工程的同一页。isLock 为 null 时沿用目标页原有的锁定状态。
    /// </summary>
    public static async Task OverwriteBundleAsync(
        IOcrRepository source,
        IOcrRepository target,
        long imageBizId,
        int pageIndex,
        bool? isLock,
        CancellationToken cancellationToken = default)
    {
        // Read before the soft delete, so the old lock state is still visible.
        var existing = await target.GetImageByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        // Lock precedence is explicit isLock, then the target page's lock, then the source page's,
        // then unlocked.
        var lockState = isLock ?? existing?.IsLock;
        if (lockState is null)
        {
            var image = await source.GetImageByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
            lockState = image?.IsLock ?? false;
        }

        // 旧的整页数据先标记删除（修订历史直接删除），再写入导入版本
        if (existing is not null)
        {
            await target.SoftDeleteImageBundleByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        }

        // The page lands at the given pageIndex, not at the old page's position.
        await CopyBundleAsync(source, target, imageBizId, pageIndex, lockState.Value, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>最后编辑人取最新一条修订的用户，编辑时间优先取流程记录的 LastEditTime。</summary>
    public static (string? Editor, string? EditTime) GetEditMetadata(
        ImageWorkflowRecord? workflow,
        IReadOnlyList<EditTextRevisionRecord> revisions)
    {
        // Ordinal order matches time order only for round-trip strings of the same format and
        // offset.
        var latest = revisions.OrderBy(static r => r.SavedAt, StringComparer.Ordinal).LastOrDefault();
        // The editor always comes from the latest revision, even when the time comes from the
        // workflow.
        var time = workflow?.LastEditTime ?? latest?.SavedAt;
        if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            // DateTime.ToLocalTime treats an Unspecified time as UTC; unparsable text is returned
            // as stored.
            time = parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return (latest?.User, time);
    }
}
