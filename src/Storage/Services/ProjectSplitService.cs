/*
 * Splits the open .prf project into password-protected zip packages, one per lane. The source
 * first gets a new group id and has all of its images locked. For each lane, a backup copy of the
 * source is opened, every image except the lane's own is locked, and the copy is renamed and
 * tagged with the shared group id. ReviewPackageService then prepares the copy and it is zipped
 * into the output directory under the lane name. The result lists the group id and the zip paths
 * in lane order.
 */
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Repositories;

namespace Peltebex.ProofMate.Storage.Services;

public sealed class ProjectSplitService
{
    private readonly ReviewPackageService _reviewPackage;

    public ProjectSplitService(ReviewPackageService reviewPackage)
    {
        _reviewPackage = reviewPackage;
    }

    public async Task<SplitResult> ExecuteAsync(
        IOcrRepository sourceRepository,
        string exporterUserId,
        string outputDirectory,
        IReadOnlyList<ProjectSplitLane> lanes,
        string zipPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceRepository);
        ArgumentException.ThrowIfNullOrWhiteSpace(exporterUserId);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPassword);

        // Each lane is built from BackupToAsync on the source, so an open project with a path is
        // required.
        if (!sourceRepository.IsOpen || string.IsNullOrWhiteSpace(sourceRepository.ProjectPath))
        {
            throw new InvalidOperationException("请先打开要拆分的 .prf 工程。");
        }

        if (lanes.Count == 0)
        {
            throw new ArgumentException("至少需要一个子项目。", nameof(lanes));
        }

        // Lanes with no images are rejected, so every package unlocks at least one image.
        if (lanes.Any(l => l.ImageBizIds.Count == 0))
        {
            throw new ArgumentException("每个子项目至少包含一张图片。", nameof(lanes));
        }

        Directory.CreateDirectory(outputDirectory);
        await sourceRepository.CheckpointAsync(cancellationToken).ConfigureAwait(false);

        // One group id is shared by the source and every lane copy.
        var groupId = ImageBizIdGenerator.NewId().ToString();
        await sourceRepository.SetGroupIdAsync(groupId, cancellationToken).ConfigureAwait(false);
        // Nothing here unlocks the source again, so after a split the source keeps all images
        // locked. An exception in a later lane leaves earlier zips on disk and the source still
        // locked.
        await sourceRepository.SetAllImagesLockAsync(true, cancellationToken).ConfigureAwait(false);
        // This second checkpoint comes after the group id and lock writes and before any lane
        // backup is taken.
        await sourceRepository.CheckpointAsync(cancellationToken).ConfigureAwait(false);

        var zipPaths = new List<string>();

        foreach (var lane in lanes)
        {
            // Each lane gets its own temporary .prf copy of the source.
            var lanePrfPath = AppTempPathHelper.NewSessionFile("split-lane", ".prf");
            await sourceRepository.BackupToAsync(lanePrfPath, cancellationToken).ConfigureAwait(false);

            // The lane copy is closed explicitly before PreparePrfProjectExportAsync reads the
            // file, and the using declaration disposes the repository at the end of each
            // iteration.
            using var laneRepository = new OcrRepository(new SqliteConnectionFactory());
            await laneRepository.OpenProjectAsync(lanePrfPath, exporterUserId, null, cancellationToken).ConfigureAwait(false);
            // The order matters: everything is locked first and then only the lane's ids are
            // unlocked. Swapping the two calls would leave every image locked.
            await laneRepository.SetAllImagesLockAsync(true, cancellationToken).ConfigureAwait(false);
            await laneRepository.SetImagesLockByBizIdsAsync(lane.ImageBizIds, false, cancellationToken).ConfigureAwait(false);
            await laneRepository.SetProjectNameAsync(lane.Name, cancellationToken).ConfigureAwait(false);
            await laneRepository.SetGroupIdAsync(groupId, cancellationToken).ConfigureAwait(false);
            await laneRepository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);

            var preparedPrf = await _reviewPackage
                .PreparePrfProjectExportAsync(lanePrfPath, exporterUserId, null, stripAnalyzableData: false, cancellationToken)
                .ConfigureAwait(false);

            var exportFolder = AppTempPathHelper.NewSessionDirectory("split-zip");
            var exportPrfName = lane.Name + ".prf";
            // The prepared file is copied into a fresh directory under the lane name, so the zip
            // holds only Name.prf.
            File.Copy(preparedPrf, Path.Combine(exportFolder, exportPrfName), overwrite: true);

            var zipPath = Path.Combine(outputDirectory, lane.Name + ".zip");
            // An existing zip with the lane's name is deleted and replaced.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            PasswordProtectedZipWriter.CreateFromDirectory(exportFolder, zipPath, zipPassword);
            zipPaths.Add(zipPath);
        }

        return new SplitResult(groupId, zipPaths);
    }

    /// <summary>
    /// Carries the shared group id and the written zip paths, in lane order.
    /// </summary>
    public sealed record SplitResult(string GroupId, IReadOnlyList<string> ZipPaths);
}
