/*
 * Holds the observable state of one image file in a proofreading and review workflow, for binding
 * to a list view. The generated observable properties carry OCR, lock, completion, unsaved-edit
 * and timing state. A change to any of them also raises notifications for the computed display
 * properties listed on it, so bound icons, opacity and status text refresh together. FlushTime is
 * the shown code that advances timing: it adds the time since its previous call to the
 * proofreading or review total, and on save it marks that stage done. The static formatters turn
 * those times into display text.
 */
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using System;
using System.Runtime.CompilerServices;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Models
{
    public partial class FileDataInfo : ObservableObject
    {
        /// <summary>
        /// Captured when the instance is created and moved forward by each FlushTime call, so each
        /// call adds only the time since the previous call, or since creation for the first call.
        /// </summary>
        private DateTime _sessionStartTime = DateTime.Now;

        [ObservableProperty]
        public partial int ImageId { get; set; }

        [ObservableProperty]
        public partial long ImageBizId { get; set; }

        /// <summary>
        /// Locking disables editing and dims the row to half opacity; the listed dependents are
        /// re-notified because each is computed from this flag.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(IsEditable), nameof(ShowLockIcon), nameof(ListOpacity), nameof(IsFileNameEnabled))]
        [ObservableProperty]
        public partial bool IsLock { get; set; }

        /// <summary>
        /// The file-name field is enabled only once OCR exists and the file is unlocked, which is
        /// why both IsOcr and IsLock notify IsFileNameEnabled.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(FileStatusText), nameof(ShowOcrIconWhenPending), nameof(ShowProofreadingAlertYellow), nameof(ShowProofreadingAlertRed), nameof(ShowProofreadingDoneInProofMode), nameof(OcrStatusText), nameof(IsOcrNotDone), nameof(IsFileNameEnabled))]
        [ObservableProperty]
        public partial bool IsOcr { get; set; }

        public bool IsEditable => !IsLock;

        public bool ShowLockIcon => IsLock;
        public double ListOpacity => IsLock ? 0.5 : 1.0;

        public bool IsFileNameEnabled => IsOcr && IsEditable;

        public required string FileName { get; set; }
        public required string FilePath { get; set; }

        /// <summary>
        /// Changing either dimension re-notifies ThumbnailFrameHeight, which ThumbnailLayout
        /// computes from both values while the frame width stays fixed at 210.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(ThumbnailFrameHeight))]
        [ObservableProperty]
        public partial int ImageWidth { get; set; }

        [NotifyPropertyChangedFor(nameof(ThumbnailFrameHeight))]
        [ObservableProperty]
        public partial int ImageHeight { get; set; }

        public double ThumbnailFrameWidth => 210;
        public double ThumbnailFrameHeight => ThumbnailLayout.CalculateDisplayHeightInList(ImageWidth, ImageHeight);

        private string? _localFilePath;

        public string? LocalFilePath
        {
            get { return _localFilePath; }
            set { _localFilePath = value; }
        }

        /// <summary>
        /// Returns FilePath while LocalFilePath is null.
        /// </summary>
        public string LocalFileDisplayPath => LocalFilePath ?? FilePath;

        [NotifyPropertyChangedFor(nameof(FileStatusText), nameof(ShowOcrIconWhenPending), nameof(ShowProofreadingAlertYellow), nameof(ShowProofreadingAlertRed), nameof(ShowProofreadingEditIcon), nameof(ShowProofreadingDoneInProofMode), nameof(ShowProofreadingDoneInReviewMode))]
        [ObservableProperty]
        public partial bool IsProcessDone { get; set; }

        [NotifyPropertyChangedFor(nameof(FileStatusText), nameof(ShowReviewAlertIcon), nameof(ShowReviewEditIcon), nameof(ShowReviewDoneIcon))]
        [ObservableProperty]
        public partial bool IsReviewDone { get; set; }

        /// <summary>
        /// Unsaved edits override the done state in several displays: with IsProcessDone and
        /// HasUnsavedEdits both true, the proof-mode done icon is hidden, the edit icon shows and
        /// the status text reports unsaved changes.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(ShowOcrIconWhenPending), nameof(ShowProofreadingAlertYellow), nameof(ShowProofreadingAlertRed), nameof(ShowProofreadingEditIcon), nameof(ShowProofreadingDoneInProofMode), nameof(ShowReviewAlertIcon), nameof(ShowReviewEditIcon), nameof(FileStatusText))]
        [ObservableProperty]
        public partial bool HasUnsavedEdits { get; set; }

        [NotifyPropertyChangedFor(nameof(ShowOcrIconWhenPending), nameof(ShowProofreadingAlertYellow), nameof(ShowProofreadingAlertRed), nameof(ShowProofreadingEditIcon), nameof(ShowProofreadingDoneInProofMode), nameof(IsLastEditTimePending), nameof(LastEditTimeText))]
        [ObservableProperty]
        public partial DateTime? LastEditTime { get; set; }

        [NotifyPropertyChangedFor(nameof(IsLastReviewTimePending), nameof(LastReviewTimeText), nameof(ShowReviewAlertIcon), nameof(ShowReviewEditIcon), nameof(ShowReviewDoneIcon))]
        [ObservableProperty]
        public partial DateTime? LastReviewTime { get; set; }

        [NotifyPropertyChangedFor(nameof(IsLastViewTimePending), nameof(LastViewTimeText))]
        [ObservableProperty]
        public partial DateTime? LastViewTime { get; set; }

        /// <summary>
        /// Accumulated proofreading time in milliseconds, increased only by FlushTime; a value of
        /// zero or less is shown as pending.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(IsElapsedProcessTimePending), nameof(ElapsedProcessTimeText))]
        [ObservableProperty]
        public partial long ElapsedProcessTime { get; set; }

        /// <summary>
        /// Set on every review-mode FlushTime call, whereas LastReviewTime is set only when that
        /// call also saves.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(IsLastReviewViewTimePending), nameof(LastReviewViewTimeText))]
        [ObservableProperty]
        public partial DateTime? LastReViewViewTime { get; set; }

        [NotifyPropertyChangedFor(nameof(IsElapsedReviewProcessTimePending), nameof(ElapsedReviewProcessTimeText))]
        [ObservableProperty]
        public partial long ElapsedReviewProcessTime { get; set; }


        public string FileStatusText
        {
            // Joins the name, the OCR state, the proofreading state and the review state in that
            // order. The proofreading part checks unsaved edits before "not processed", so a
            // processed file with new unsaved edits reports unsaved changes rather than done.
            get { return (FileName + (IsOcr ? Lang.Generated : Lang.Not_Generated)) + (IsProcessDone && !HasUnsavedEdits ? Lang.Proofreading_Done : (HasUnsavedEdits ? Lang.Unsaved_Changes : Lang.Not_Processed)) + (IsReviewDone ? Lang.Review_Done : Lang.Not_Reviewed); }
        }

        public string OcrStatusText
        {
            get { return !IsOcr ? Lang.Not_Generated : Lang.Generated; }
        }

        public bool IsOcrNotDone => !IsOcr;

        /// <summary>
        /// Pending OCR shows only while nothing has been processed or edited. The yellow alert
        /// replaces it once OCR exists.
        /// </summary>
        public bool ShowOcrIconWhenPending => !IsOcr && !IsProcessDone && !HasUnsavedEdits;

        public bool ShowProofreadingAlertYellow => IsOcr && !IsProcessDone && !HasUnsavedEdits;

        /// <summary>
        /// Unlike the yellow alert, the red alert ignores HasUnsavedEdits, so it stays true while
        /// edits exist but the file has not yet been saved as processed.
        /// </summary>
        public bool ShowProofreadingAlertRed => IsOcr && !IsProcessDone;

        public bool ShowProofreadingEditIcon => HasUnsavedEdits;

        public bool ShowProofreadingDoneInProofMode => IsProcessDone && !HasUnsavedEdits;

        public bool ShowProofreadingDoneInReviewMode => IsProcessDone;

        /// <summary>
        /// Exactly one review icon is true at any time: done when reviewed, otherwise edit or alert
        /// depending on HasUnsavedEdits.
        /// </summary>
        public bool ShowReviewAlertIcon => !IsReviewDone && !HasUnsavedEdits;

        public bool ShowReviewEditIcon => !IsReviewDone && HasUnsavedEdits;

        public bool ShowReviewDoneIcon => IsReviewDone;

        /// <summary>
        /// These aliases expose the proofreading icon states under other names.
        /// </summary>
        public bool ShowEditIcon => ShowProofreadingEditIcon;

        public bool ShowDocumentAlertIcon => ShowProofreadingAlertYellow;

        public bool ShowEditDoneIcon => ShowProofreadingDoneInProofMode;

        public bool IsLastEditTimePending => !LastEditTime.HasValue;
        public string LastEditTimeText => FormatDateTime(LastEditTime);

        public bool IsLastReviewTimePending => !LastReviewTime.HasValue;
        public string LastReviewTimeText => FormatDateTime(LastReviewTime);

        public bool IsLastViewTimePending => !LastViewTime.HasValue;
        public string LastViewTimeText => FormatDateTime(LastViewTime);

        /// <summary>
        /// Elapsed totals use zero or less, rather than null, as the pending marker.
        /// </summary>
        public bool IsElapsedProcessTimePending => ElapsedProcessTime <= 0;
        public string ElapsedProcessTimeText => FormatElapsed(ElapsedProcessTime);

        public bool IsLastReviewViewTimePending => !LastReViewViewTime.HasValue;
        public string LastReviewViewTimeText => FormatDateTime(LastReViewViewTime);

        public bool IsElapsedReviewProcessTimePending => ElapsedReviewProcessTime <= 0;
        public string ElapsedReviewProcessTimeText => FormatElapsed(ElapsedReviewProcessTime);

        /// <summary>
        /// Formats a nullable DateTime into a standardized string representation.
        /// Returns a placeholder if the time is null, indicating the event hasn't occurred yet.
        /// </summary>
        public static string FormatDateTime(DateTime? time)
        {
            // In a .NET custom format, "/" and ":" are the current culture's date and time
            // separators. Null yields "-".
            return time?.ToString("yyyy/MM/dd HH:mm:ss") ?? "-";
        }

        /// <summary>
        /// Formats a duration in milliseconds into a human-readable string.
        /// Adapts the output format based on the magnitude of the duration:
        /// hours, minutes and seconds; minutes and seconds; or seconds only.
        /// Returns a placeholder for zero or negative values.
        /// </summary>
        public static string FormatElapsed(long milliseconds)
        {
            if (milliseconds <= 0) return "-";

            TimeSpan ts = TimeSpan.FromMilliseconds(milliseconds);

            // At 3,725,000 ms the total is about 1.03 hours, so the output is 1 h, 2 min, 5 s. The
            // hours are cast from TotalHours so that durations over a day are not wrapped.
            if (ts.TotalHours >= 1)
            {
                return $"{(int)ts.TotalHours}{Lang.h}{ts.Minutes}{Lang.min}{ts.Seconds}{Lang.s}";
            }
            // At 95,000 ms the total is about 1.58 minutes, so the output is 1 min, 35 s.
            if (ts.TotalMinutes >= 1)
            {
                return $"{ts.Minutes}{Lang.min}{ts.Seconds}{Lang.s}";
            }
            // Below one minute, seconds keep one decimal; for example, 4,200 ms gives "4.2".
            return $"{ts.TotalSeconds:F1}{Lang.s}";
        }

        /// <summary>
        /// FlushTime never resets this flag. The proof-mode done icon appears after a save only
        /// once this method has also been called.
        /// </summary>
        public void ClearUnsavedEdits()
        {
            HasUnsavedEdits = false;
        }

        public void FlushTime(bool isReview, bool isSave = false)
        {
            // A single timestamp serves the duration, the new session start and every time field,
            // so they all agree.
            DateTime now = DateTime.Now;
            // Milliseconds since the previous flush or creation, truncated toward zero by the cast.
            long durationMs = (long)(now - _sessionStartTime).TotalMilliseconds;
            // Moving the start forward stops repeated calls from counting the same interval twice.
            _sessionStartTime = now;

            if (isReview)
            {
                LastReViewViewTime = now;
                ElapsedReviewProcessTime += durationMs;
                // Saving marks the stage done and records its completion time. A call without
                // saving records only the view time and adds to the elapsed total.
                if (isSave)
                {
                    LastReviewTime = now;
                    IsReviewDone = true;
                }
            }
            else
            {
                LastViewTime = now;
                ElapsedProcessTime += durationMs;
                if (isSave)
                {
                    LastEditTime = now;
                    IsProcessDone = true;
                }
            }
        }

        public bool IsTimePassed(decimal estimatedProcessingTime, bool isReview)
        {
            // The estimate is in minutes and is converted to milliseconds. The result is true once
            // the remaining time is under 100 ms, or has gone negative. For an estimate of 1.5,
            // that is 90,000 ms: an elapsed time of 89,950 leaves 50 and gives true, while 80,000
            // leaves 10,000 and gives false.
            return estimatedProcessingTime * 60 * 1000 - (isReview ? ElapsedReviewProcessTime : ElapsedProcessTime) < 100;
        }
    }
}
