using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Abstractions
{
    /// <summary>
    /// OCR 项目仓储接口。
    /// 屏蔽底层 SQLite 细节，对外只暴露业务方法。
    /// </summary>
    public interface IOcrRepository
    {
        /// <summary>
        /// Path of the currently open .prf file, as passed to OpenProjectAsync or
        /// CreateProjectAsync.
        /// </summary>
        string ProjectPath { get; }
        /// <summary>
        /// Members that read or write project data need an open project, so check this first.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// 打开 .prf 项目。
        /// </summary>
        Task OpenProjectAsync(string prfPath, string userId, string userName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// 创建 .prf 项目。
        /// </summary>
        Task CreateProjectAsync(string prfPath, string projectName, string userId, string userName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// After closing, IsOpen is false until another project is opened or created.
        /// </summary>
        Task CloseProjectAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the single project-level record holding name, review counter, group and last
        /// opened image.
        /// </summary>
        Task<ProjectInfoRecord> GetProjectInfoAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Pass null to clear the remembered image. The BizId is used instead of the row Id, which
        /// can differ between copies of a project.
        /// </summary>
        Task SetLastOpenedImageBizIdAsync(long? imageBizId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Maps a local row Id to its BizId. Returns null if the image has no BizId.
        /// </summary>
        Task<long?> GetImageBizIdAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 查询当前项目下的全部图片。
        /// </summary>
        Task<IReadOnlyList<ProjectImageListItem>> GetImagesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取单张元数据。
        /// </summary>
        Task<ProjectImageRecord> GetImageAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 提取完整图片。
        /// </summary>
        Task<byte[]> GetImageDataAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 提取缩略图。
        /// </summary>
        Task<byte[]> GetThumbnailAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 新增图片。
        /// </summary>
        Task<int> InsertImageAsync(ProjectImageRecord image, CancellationToken cancellationToken = default);

        /// <summary>
        /// 按 BizId 插入或更新图片。
        /// </summary>
        Task UpsertImageByBizIdAsync(ProjectImageRecord image, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新图片二进制。
        /// </summary>
        Task UpdateImageBlobAsync(int imageId, byte[] imageData, byte[] thumbData, int width, int height, CancellationToken cancellationToken = default);

        /// <summary>
        /// 替换图片二进制。
        /// </summary>
        Task ReplaceImageBlobAsync(int imageId, byte[] imageData, byte[] thumbData, int width, int height, CancellationToken cancellationToken = default);

        /// <summary>
        /// 逻辑删除图片。
        /// </summary>
        Task SoftDeleteImageAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 按 BizId 查询图片元数据。
        /// </summary>
        Task<ProjectImageRecord> GetImageByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 按 BizId 逻辑删除图片。
        /// </summary>
        Task SoftDeleteImageBundleByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 按 BizId 查询 OCR 文本。
        /// </summary>
        Task<OcrTextRecord> GetTextByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 按 BizId 保存 OCR 文本。
        /// </summary>
        Task SaveTextByBizIdAsync(OcrTextRecord text, CancellationToken cancellationToken = default);

        /// <summary>
        /// 根据图片 BizId 查询版本工作流。
        /// </summary>
        Task<ImageWorkflowRecord> GetWorkflowByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 根据图片 BizId 查询文本基线。
        /// </summary>
        Task<OcrTextBaselineRecord> GetTextBaselineByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 根据图片 BizId 查询文本修订历史。
        /// </summary>
        Task<IReadOnlyList<EditTextRevisionRecord>> GetTextRevisionsByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 根据图片 BizId 查询活动日志。
        /// </summary>
        Task<IReadOnlyList<ActivityLogRecord>> GetActivityLogsByImageBizIdAsync(long imageBizId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新图片 FileName。
        /// </summary>
        Task UpdateImageFileNameAsync(int imageId, string fileName, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新图片 PageIndex。
        /// </summary>
        Task UpdateImagePageIndexAsync(int imageId, int pageIndex, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取原始图片数据。
        /// </summary>
        Task<byte[]> GetOriginalImageDataAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取 OCR 结果。
        /// </summary>
        Task<OcrTextRecord> GetTextAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 保存 OCR 结果（raw + edited 同时保存）。
        /// </summary>
        Task SaveTextAsync(int imageId, string rawText, string editedText, CancellationToken cancellationToken = default);

        /// <summary>
        /// 仅保存用户编辑内容。
        /// </summary>
        Task SaveEditedTextAsync(int imageId, string editedText, CancellationToken cancellationToken = default);

        /// <summary>
        /// IsReview 自增 1。
        /// </summary>
        Task IncrementIsReviewAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 设置 IsReview 为指定值。
        /// </summary>
        Task SetIsReviewAsync(int value, CancellationToken cancellationToken = default);

        /// <summary>
        /// 设置 GroupId。
        /// </summary>
        Task SetGroupIdAsync(string groupId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 设置 ProjectName。
        /// </summary>
        Task SetProjectNameAsync(string name, CancellationToken cancellationToken = default);

        /// <summary>
        /// 设置所有图片的 IsLock 状态。
        /// </summary>
        Task SetAllImagesLockAsync(bool isLock, CancellationToken cancellationToken = default);

        /// <summary>
        /// 更新指定图片（按 BizId）的 IsLock 状态。
        /// </summary>
        Task SetImagesLockByBizIdsAsync(IReadOnlyCollection<long> imageBizIds, bool isLock, CancellationToken cancellationToken = default);

        /// <summary>
        /// 删除所有非指定 BizId 的图片及其关联数据。
        /// </summary>
        Task PruneToImageBizIdsAsync(IReadOnlyCollection<long> keepImageBizIds, CancellationToken cancellationToken = default);

        /// <summary>
        /// 执行 WAL checkpoint。
        /// </summary>
        Task CheckpointAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 将当前项目备份到目标路径。
        /// </summary>
        Task BackupToAsync(string destinationPrfPath, CancellationToken cancellationToken = default);

        // ----- 迁移 / 重建辅助方法 -----

        /// <summary>
        /// 仅更新图片的 LocalFilePath。
        /// </summary>
        Task UpdateLocalFilePathAsync(int imageId, string localFilePath, CancellationToken cancellationToken = default);

        /// <summary>保存一条迁移断点。</summary>
        Task SaveMigrationCheckpointAsync(string sourceFolder, string targetPath, string lastProcessedFileName, int processedCount, int totalCount, string status, string errorMessage, CancellationToken cancellationToken = default);

        /// <summary>读取指定文件夹的迁移断点；无则返回 null。</summary>
        Task<(int ProcessedCount, string? LastProcessedFileName, string Status)?> LoadMigrationCheckpointAsync(string sourceFolder, CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取图片版本工作流状态。
        /// </summary>
        Task<ImageWorkflowRecord> GetWorkflowAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 保存图片版本工作流状态。
        /// </summary>
        Task SaveWorkflowAsync(ImageWorkflowRecord workflow, CancellationToken cancellationToken = default);

        /// <summary>
        /// 保存 OCR 原始文本基线。
        /// </summary>
        Task SaveTextBaselineAsync(OcrTextBaselineRecord baseline, CancellationToken cancellationToken = default);

        /// <summary>
        /// 写入或更新图片初始文本基线。
        /// </summary>
        Task UpsertTextBaselineAsync(OcrTextBaselineRecord baseline, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取 OCR 原始文本基线。
        /// </summary>
        Task<OcrTextBaselineRecord> GetTextBaselineAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取指定图片当前轮修订的下一个序号。
        /// </summary>
        Task<int> GetNextTextRevisionSeqAsync(int imageId, int ocrEpoch, CancellationToken cancellationToken = default);

        /// <summary>
        /// 插入编辑文本修订记录。
        /// </summary>
        Task<int> InsertTextRevisionAsync(EditTextRevisionRecord revision, CancellationToken cancellationToken = default);

        /// <summary>
        /// 插入行级变更记录。
        /// </summary>
        Task InsertTextLineChangeAsync(EditTextLineChangeRecord change, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取图片的编辑文本修订历史。
        /// </summary>
        Task<IReadOnlyList<EditTextRevisionRecord>> GetTextRevisionsAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取图片的编辑文本修订数量。
        /// </summary>
        Task<int> GetTextRevisionCountAsync(int imageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取修订的行级变更记录。
        /// </summary>
        Task<IReadOnlyList<EditTextLineChangeRecord>> GetTextLineChangesAsync(int revisionId, CancellationToken cancellationToken = default);

        // ----- 合并专用批量读方法 -----

        /// <summary>
        /// 读取所有文本基线（全项目）。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<IReadOnlyList<OcrTextBaselineRecord>> GetAllTextBaselinesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取所有编辑文本修订记录（全项目）。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<IReadOnlyList<EditTextRevisionRecord>> GetAllTextRevisionsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取所有行级变更记录（全项目）。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        Task<IReadOnlyList<EditTextLineChangeRecord>> GetAllTextLineChangesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 【合并专用】更新文本基线的加密字段 BaselineText + BaselineLineIds。
        /// </summary>
        Task UpdateTextBaselineEncryptedAsync(long imageBizId, string baselineText, string baselineLineIds, CancellationToken cancellationToken = default);

        /// <summary>
        /// 【合并专用】更新修订记录的加密字段 SnapshotText + SnapshotLineIds。
        /// </summary>
        Task UpdateTextRevisionEncryptedAsync(int id, string snapshotText, string snapshotLineIds, CancellationToken cancellationToken = default);

        /// <summary>
        /// 【合并专用】更新行级变更记录的加密字段 PreviousText/CurrentText/InsertedText/DeletedText/SegmentsJson。
        /// </summary>
        Task UpdateTextLineChangeEncryptedAsync(int id, string previousText, string currentText, string insertedText, string deletedText, string segmentsJson, CancellationToken cancellationToken = default);

        /// <summary>
        /// 添加操作日志。
        /// </summary>
        Task AddActivityLogAsync(ActivityLogRecord log, CancellationToken cancellationToken = default);

        /// <summary>
        /// 批量插入操作日志。
        /// </summary>
        Task AddActivityLogBatchAsync(IReadOnlyList<ActivityLogRecord> logs, CancellationToken cancellationToken = default);

        /// <summary>
        /// 查询项目中的操作日志。
        /// </summary>
        /// <param name="logMode">日志模式。</param>
        Task<IReadOnlyList<ActivityLogRecord>> GetActivityLogsAsync(ActivityLogMode logMode, CancellationToken cancellationToken = default);

        /// <summary>
        /// 清空操作日志。
        /// </summary>
        Task<int> ClearActivityLogsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 执行 VACUUM 重建数据库文件。
        /// </summary>
        Task VacuumAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 保存用户偏好设置（key-value）。
        /// </summary>
        Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default);

        /// <summary>
        /// 读取用户偏好设置。
        /// </summary>
        Task<string> GetSettingAsync(string key, CancellationToken cancellationToken = default);

        /// <summary>
        /// 在 SQLite 事务中执行异步业务逻辑。
        /// </summary>
        /// <param name="action">事务内逻辑。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default);
    }
}
