/*
 * Converts between the in-memory activity log entry and its storage record. Times are written as
 * round-trip "O" strings, and each record is tagged with the mode passed in.
 */
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

internal static class ActivityLogMapper
{
    public static ActivityLogRecord ToRecord(this ActiveLog log, ActivityLogMode mode)
    {
        // The "O" format keeps full tick precision and the kind marker, so DateTime.Parse in
        // ToActiveLog has the complete value to read.
        return new ActivityLogRecord
        {
            ImageBizId = log.ImageBizId,
            LogMode = mode.ToStorageValue(),
            FileName = log.FileName,
            MachineGuid = log.MachineGuid,
            UserName = log.UserName,
            Action = log.Action,
            CreateTime = log.CreateTime.ToString("O"),
            CloseTime = log.CloseTime?.ToString("O"),
            ProcessingDurationMs = log.ProcessingDuration,
            NextFileName = log.NextFileName
        };
    }

    public static ActiveLog ToActiveLog(ActivityLogRecord record)
    {
        // ImageBizId and the mode are not copied back, so a round trip loses them. A null or empty
        // close time maps to null, while an unparsable create time makes Parse throw.
        return new ActiveLog
        {
            FileName = record.FileName,
            MachineGuid = record.MachineGuid,
            UserName = record.UserName,
            Action = record.Action,
            CreateTime = DateTime.Parse(record.CreateTime),
            CloseTime = string.IsNullOrEmpty(record.CloseTime)
                ? null
                : DateTime.Parse(record.CloseTime),
            ProcessingDuration = record.ProcessingDurationMs,
            NextFileName = record.NextFileName
        };
    }
}
