using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 编辑历史：每张图片一条 OCR 基线，每次保存一条修订（文本快照 + 行级变更）。
/// 文本和行 ID 都以当前用户的存储密钥加密入库。
/// </summary>
public sealed class EditTextRevisionService
{
    private readonly IOcrRepository _repository;
    private readonly IDatabaseEncryptionService _encryption;

    public EditTextRevisionService(IOcrRepository repository, IDatabaseEncryptionService encryption)
    {
        _repository = repository;
        _encryption = encryption;
    }

    /// <summary>
    /// 记录一次保存。还没有基线时，以保存前的文本作为基线；与上次保存相比文本未变化时不记录。
    /// </summary>
    public async Task RecordSaveRevisionAsync(
        int imageId,
        string previousText,
        string currentText,
        IReadOnlyList<Guid> previousLineIds,
        IReadOnlyList<Guid> currentLineIds,
        string? userName,
        string? userId,
        CancellationToken cancellationToken = default)
    {
        // 自动保存可能已把当前文本写入库，所以旧的一侧取上次保存的修订，没有修订时取基线。
        var lastRevision = (await GetRevisionsAsync(imageId, userId, cancellationToken).ConfigureAwait(false)).LastOrDefault();
        if (lastRevision is not null)
        {
            previousText = lastRevision.SnapshotText;
            previousLineIds = SplitLineIds(lastRevision.SnapshotLineIds);
        }
        else if (await GetBaselineTextAsync(imageId, userId, cancellationToken).ConfigureAwait(false) is { } baselineText)
        {
            previousText = baselineText;
            previousLineIds = (await GetBaselineLineIdsAsync(imageId, userId, cancellationToken).ConfigureAwait(false))!;
        }

        if (string.Equals(previousText, currentText, StringComparison.Ordinal))
            return;

        var baseline = await _repository.GetTextBaselineAsync(imageId, cancellationToken).ConfigureAwait(false);
        if (baseline is null)
        {
            baseline = new OcrTextBaselineRecord
            {
                ImageBizId = (await _repository.GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false)).Value,
                BaselineText = Encrypt(previousText, userId),
                BaselineLineIds = Encrypt(JoinLineIds(previousLineIds), userId),
            };
            await _repository.SaveTextBaselineAsync(baseline, cancellationToken).ConfigureAwait(false);
        }

        var changes = RowChangeBuilder.Build(previousLineIds, previousText, currentLineIds, currentText);
        var seq = await _repository.GetNextTextRevisionSeqAsync(imageId, baseline.OcrEpoch, cancellationToken).ConfigureAwait(false);
        var revisionId = await _repository.InsertTextRevisionAsync(new EditTextRevisionRecord
        {
            ImageBizId = baseline.ImageBizId,
            OcrEpoch = baseline.OcrEpoch,
            Seq = seq,
            SnapshotText = Encrypt(currentText, userId),
            SnapshotLineIds = Encrypt(JoinLineIds(currentLineIds), userId),
            User = userName,
        }, cancellationToken).ConfigureAwait(false);

        foreach (var change in changes)
        {
            change.RevisionId = revisionId;
            change.PreviousText = Encrypt(change.PreviousText, userId);
            change.CurrentText = Encrypt(change.CurrentText, userId);
            change.InsertedText = Encrypt(change.InsertedText, userId);
            change.DeletedText = Encrypt(change.DeletedText, userId);
            change.SegmentsJson = Encrypt(change.SegmentsJson, userId);
            await _repository.InsertTextLineChangeAsync(change, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>重新 OCR 后以新结果作为基线，并开启新的 OcrEpoch，旧修订不再显示。</summary>
    public async Task ResetBaselineOnReOcrAsync(
        int imageId,
        string baselineText,
        IReadOnlyList<Guid> baselineLineIds,
        string? userId,
        CancellationToken cancellationToken = default)
    {
        var existing = await _repository.GetTextBaselineAsync(imageId, cancellationToken).ConfigureAwait(false);
        await _repository.UpsertTextBaselineAsync(new OcrTextBaselineRecord
        {
            ImageBizId = (await _repository.GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false)).Value,
            BaselineText = Encrypt(baselineText, userId),
            BaselineLineIds = Encrypt(JoinLineIds(baselineLineIds), userId),
            OcrEpoch = existing is null ? 1 : existing.OcrEpoch + 1,
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> GetBaselineTextAsync(int imageId, string? userId, CancellationToken cancellationToken = default)
    {
        var baseline = await _repository.GetTextBaselineAsync(imageId, cancellationToken).ConfigureAwait(false);
        return baseline is null ? null : Decrypt(baseline.BaselineText, userId);
    }

    public async Task<IReadOnlyList<Guid>?> GetBaselineLineIdsAsync(int imageId, string? userId, CancellationToken cancellationToken = default)
    {
        var baseline = await _repository.GetTextBaselineAsync(imageId, cancellationToken).ConfigureAwait(false);
        return baseline is null ? null : SplitLineIds(Decrypt(baseline.BaselineLineIds, userId));
    }

    /// <summary>当前基线之后的修订，快照文本与行 ID 已解密。</summary>
    public async Task<IReadOnlyList<EditTextRevisionRecord>> GetRevisionsAsync(int imageId, string? userId, CancellationToken cancellationToken = default)
    {
        var revisions = await _repository.GetTextRevisionsAsync(imageId, cancellationToken).ConfigureAwait(false);
        foreach (var revision in revisions)
        {
            revision.SnapshotText = Decrypt(revision.SnapshotText, userId, revision.User);
            revision.SnapshotLineIds = Decrypt(revision.SnapshotLineIds, userId, revision.User);
        }
        return revisions;
    }

    /// <summary>一条修订的行级变更（已解密）；当前用户的密钥解不开时再试修订者的。</summary>
    public async Task<IReadOnlyList<EditTextLineChangeRecord>> GetLineChangesAsync(
        int revisionId,
        string? userId,
        string? revisionUser,
        CancellationToken cancellationToken = default)
    {
        var changes = await _repository.GetTextLineChangesAsync(revisionId, cancellationToken).ConfigureAwait(false);
        foreach (var change in changes)
        {
            change.PreviousText = Decrypt(change.PreviousText, userId, revisionUser);
            change.CurrentText = Decrypt(change.CurrentText, userId, revisionUser);
            change.InsertedText = Decrypt(change.InsertedText, userId, revisionUser);
            change.DeletedText = Decrypt(change.DeletedText, userId, revisionUser);
            change.SegmentsJson = Decrypt(change.SegmentsJson, userId, revisionUser);
        }
        return changes;
    }

    /// <summary>有基线或有任何修订即视为有编辑历史。</summary>
    public async Task<bool> HasAnyRevisionHistoryAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var baseline = await _repository.GetTextBaselineAsync(imageId, cancellationToken).ConfigureAwait(false);
        return baseline is not null
            || await _repository.GetTextRevisionCountAsync(imageId, cancellationToken).ConfigureAwait(false) > 0;
    }

    private string Encrypt(string text, string? userId)
    {
        return string.IsNullOrEmpty(text) ? text : _encryption.EncryptForStorage(text, userId);
    }

    private string Decrypt(string cipher, string? userId, string? alternateUser = null)
    {
        if (string.IsNullOrEmpty(cipher))
            return cipher;

        try
        {
            return _encryption.DecryptForStorage(cipher, userId);
        }
        catch (System.Security.Cryptography.CryptographicException) when (!string.IsNullOrWhiteSpace(alternateUser))
        {
            return _encryption.DecryptForStorage(cipher, alternateUser);
        }
    }

    // 行 ID 存为 JSON 数组，编辑历史窗口用 LineIdJson 读回。
    private static string JoinLineIds(IReadOnlyList<Guid> lineIds) => System.Text.Json.JsonSerializer.Serialize(lineIds);

    private static IReadOnlyList<Guid> SplitLineIds(string value) => Bindings.LineIdJson.Deserialize(value);
}
