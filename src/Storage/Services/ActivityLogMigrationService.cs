/*
 * Imports two legacy per-project log files into the open repository once, then stores a setting
 * flag so later calls return early. Proofreading entries come from config.data and review entries
 * from configReview.data. Each file is read whole, mapped to records with its mode, and written as
 * one batch. The imported and failed-line counts of both files are summed into the result.
 */
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

public sealed class ActivityLogMigrationService
{
    private readonly IOcrRepository _repository;
    private readonly ActiveLogFileReader _logReader;
    /// <summary>
    /// The setting holds the literal "true" once migration has finished. Any other value, or no
    /// value, lets migration run.
    /// </summary>
    internal const string LegacyMigratedSettingKey = "activity_logs.legacy_migrated";

    public ActivityLogMigrationService(IOcrRepository repository, ActiveLogFileReader logReader)
    {
        _repository = repository;
        _logReader = logReader;
    }

    public async Task<ActivityLogMigrationResult> MigrateIfNeededAsync(
        string projectFolder,
        CancellationToken cancellationToken = default)
    {
        // Without an open repository there is nowhere to read the flag or write records. Nothing
        // is imported and the flag stays unset, so a later call can still migrate.
        if (!_repository.IsOpen)
            return ActivityLogMigrationResult.Skipped;

        var alreadyMigrated = await _repository.GetSettingAsync(LegacyMigratedSettingKey, cancellationToken)
            .ConfigureAwait(false);

        if (alreadyMigrated == "true")
            return ActivityLogMigrationResult.AlreadyMigrated;

        var failedLines = 0;
        var imported = 0;

        var importedFromConfig = await ImportLegacyFileWithStatsAsync(
                Path.Combine(projectFolder, "config.data"), 
                ActivityLogMode.Proofreading,
                cancellationToken)
            .ConfigureAwait(false);
        imported = importedFromConfig.ImportedCount;
        failedLines = importedFromConfig.FailedLines;

        var importedFromConfigReview = await ImportLegacyFileWithStatsAsync(
                Path.Combine(projectFolder, "configReview.data"), 
                ActivityLogMode.Review,
                cancellationToken)
            .ConfigureAwait(false);
        imported += importedFromConfigReview.ImportedCount;
        failedLines += importedFromConfigReview.FailedLines;

        // The flag is set even when neither file exists or some lines failed, so those lines are
        // not retried later. If an import throws, this line is not reached and the flag stays
        // unset.
        await _repository.SetSettingAsync(LegacyMigratedSettingKey, "true", cancellationToken)
            .ConfigureAwait(false);

        return new ActivityLogMigrationResult(imported, failedLines);
    }

    internal async Task<int> ImportLegacyFileAsync(
        string filePath,
        ActivityLogMode logMode,
        CancellationToken cancellationToken = default)
    {
        var stats = await ImportLegacyFileWithStatsAsync(filePath, logMode, cancellationToken).ConfigureAwait(false);
        return stats.ImportedCount;
    }

    private async Task<(int ImportedCount, int FailedLines)> ImportLegacyFileWithStatsAsync(
        string filePath, 
        ActivityLogMode logMode,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
            return (0, 0);

        var result = _logReader.ReadAll(filePath);
        // A file whose lines all failed still reports its failed count, but nothing is written to
        // the repository.
        if (result.Logs.Count == 0)
            return (0, result.FailedLines);

        var records = result.Logs
            .Select(log => ActivityLogMapper.ToRecord(log, logMode))
            .ToList();

        await _repository.AddActivityLogBatchAsync(records, cancellationToken).ConfigureAwait(false);

        return (records.Count, result.FailedLines);
    }
}

/// <summary>
/// Skipped and AlreadyMigrated hold equal values, and record equality compares values. So == cannot
/// tell them apart; only a reference comparison can.
/// </summary>
public sealed record ActivityLogMigrationResult(int ImportedCount, int FailedLines)
{
    public static ActivityLogMigrationResult Skipped { get; } = new(0, 0);
    public static ActivityLogMigrationResult AlreadyMigrated { get; } = new(0, 0);
}
