/*
 * Holds the OCR result for one image as an observable list of line objects. It tracks unsaved
 * changes by comparing a SHA-256 hash of each line's paragraph flag, text and location status with
 * the hash recorded at the last load or save. Edit methods change a line, set dirty flags so the
 * hash and three lazily built line-number caches are rebuilt on the next read, and raise
 * notifications for the UI. Removed and edited lines are stashed in a dictionary keyed by hash
 * code, so a line later inserted or retyped with the same text can take back its geometry and
 * status. Structural edits are bracketed by CaptureLineSnapshot before and
 * ApplyLocationStatusAfterStructure after, which match lines by LineId.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Models;

public partial class OcrDocument : BaseObservableObject
{
    /// <summary>
    /// Line stash keyed by an int hash code. RemoveWord and RegisterEditedLocation fill it,
    /// CreateLine consumes a match and TryFuzzyResolveLocation reads one. In .NET,
    /// string.GetHashCode values differ between process runs, so the keys only hold within one
    /// session.
    /// </summary>
    private readonly Dictionary<int, OcrWord> _ocrData = [];

    /// <summary>
    /// The getter reports a change when the explicit flag is set, when the current hash differs
    /// from the baseline, or while OcrFlag is on. The setter also takes the current hash as the new
    /// baseline, so assigning false means the content as it stands now counts as saved.
    /// </summary>
    private bool _isModified
    {
        get => field || _savedContentHash != GetContentHash() || OcrFlag;
        set
        {
            field = value;
            _savedContentHash = GetContentHash();
            OnPropertyChanged(nameof(IsModified));
        }
    }

    /// <summary>
    /// True when the cached hash is stale. It starts true so the first GetContentHash call computes
    /// a hash.
    /// </summary>
    private bool _isHashUpdate = true;
    private string? _contentHash;
    private string _savedContentHash = string.Empty;
    /// <summary>
    /// Assigning true keeps this true until Save. Assigning false resets the baseline.
    /// </summary>
    public bool IsModified
    {
        get => _isModified;
        set => _isModified = value;
    }

    /// <summary>
    /// IsModified is raised along with this flag because its getter reads the flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModified))]
    private bool _ocrFlag;

    /// <summary>
    /// These start true so the first read builds each cache. MarkLinePropertiesDirty sets all three
    /// again.
    /// </summary>
    private bool _paragraphStartLinesDirty = true;
    private bool _locationLinesDirty = true;
    private bool _unreadLinesDirty = true;
    private HashSet<int> _paragraphStartLinesCache = [];
    private HashSet<int> _unreadLinesCache = [];
    private Dictionary<int, LocationStatusEnum> _locationLinesCache = [];

    /// <summary>
    /// Holds the 1-based numbers of paragraph-start lines. If the lines at positions 0 and 3 are
    /// starts, the set is {1, 4}. A rebuild replaces the set object, so a reference held across
    /// edits goes stale.
    /// </summary>
    public HashSet<int> ParagraphStartLines
    {
        get
        {
            if (_paragraphStartLinesDirty)
            {
                _paragraphStartLinesCache = Words
                    .Select((x, i) => new { Line = x, Num = i + 1 })
                    .Where(x => x.Line.IsParagraphStart)
                    .Select(x => x.Num)
                    .ToHashSet();
                _paragraphStartLinesDirty = false;
            }
            return _paragraphStartLinesCache;
        }
    }

    /// <summary>
    /// Maps every 1-based line number to that line's location status.
    /// </summary>
    public Dictionary<int, LocationStatusEnum> LocationLines
    {
        get
        {
            if (_locationLinesDirty)
            {
                _locationLinesCache = Words
                    .Select((x, i) => new { Line = x, Num = i + 1 })
                    .ToDictionary(x => x.Num, x => x.Line.LocationStatus);
                _locationLinesDirty = false;
            }
            return _locationLinesCache;
        }
    }

    /// <summary>
    /// Holds the 1-based numbers of lines whose IsView is false.
    /// </summary>
    public HashSet<int> UnreadLines
    {
        get
        {
            if (_unreadLinesDirty)
            {
                _unreadLinesCache = Words
                    .Select((x, i) => new { Line = x, Num = i + 1 })
                    .Where(x => !x.Line.IsView)
                    .Select(x => x.Num)
                    .ToHashSet();
                _unreadLinesDirty = false;
            }
            return _unreadLinesCache;
        }
    }

    /// <summary>
    /// Existing ids are kept, so snapshots taken before an edit still match the same lines
    /// afterwards.
    /// </summary>
    public void EnsureLineIds()
    {
        foreach (var line in Words)
        {
            if (line.LineId == Guid.Empty)
                line.LineId = Guid.NewGuid();
        }
    }

    public IReadOnlyList<Guid> GetLineIds()
    {
        EnsureLineIds();
        return Words.Select(x => x.LineId).ToList();
    }

    /// <summary>
    /// Uses a 0-based index. Returns false for an out-of-range index and for a null or empty
    /// location.
    /// </summary>
    public bool HasValidLocation(int index)
    {
        if (index < 0 || index >= Words.Count)
            return false;
        var location = Words[index].Location;
        return location is { IsEmpty: false };
    }

    /// <summary>
    /// The given WordLocation instance is stored as is, whereas RestoreLocationState copies it.
    /// Manual status makes ApplyLocationStatusAfterStructure skip this line.
    /// </summary>
    public void SetManualLocation(int index, WordLocation location)
    {
        if (index < 0 || index >= Words.Count)
            return;

        var line = Words[index];
        line.Location = location;
        line.LocationStatus = LocationStatusEnum.Manual;
        MarkContentDirty();
        MarkLinePropertiesDirty();
        NotifyWordUiChanged(index);
        OnPropertyChanged(nameof(IsModified));
    }

    public void ClearManualLocation(int index)
    {
        if (index < 0 || index >= Words.Count)
            return;

        var line = Words[index];
        line.Location = new WordLocation();
        line.LocationStatus = LocationStatusEnum.Miss;
        MarkContentDirty();
        MarkLinePropertiesDirty();
        NotifyWordUiChanged(index);
        OnPropertyChanged(nameof(IsModified));
    }

    /// <summary>
    /// Copies the four coordinates into a new object, so later changes to the caller's object do
    /// not reach the line.
    /// </summary>
    public void RestoreLocationState(int index, WordLocation location, LocationStatusEnum status)
    {
        if (index < 0 || index >= Words.Count)
            return;

        var line = Words[index];
        line.Location = new WordLocation
        {
            Left = location.Left,
            Top = location.Top,
            Width = location.Width,
            Height = location.Height,
        };
        line.LocationStatus = status;
        MarkContentDirty();
        MarkLinePropertiesDirty();
        NotifyWordUiChanged(index);
        OnPropertyChanged(nameof(IsModified));
    }

    /// <summary>
    /// Writes the text of one 0-based line and leaves its location and status as they are.
    /// </summary>
    public void SyncLineText(int index, string text)
    {
        if (index < 0 || index >= Words.Count)
            return;

        var line = Words[index];
        line.Words = text;
        MarkContentDirty();
        MarkLinePropertiesDirty();
        NotifyWordUiChanged(index);
        // NotifyWordUiChanged only raises location properties, so the text change is raised
        // separately here.
        line.Raise(nameof(OcrWord.Words));
        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(CharCount));
    }

    /// <summary>
    /// CreateLine may revive stashed geometry for matching text. A fresh Guid is assigned in every
    /// case, so the new line matches no entry in an earlier snapshot.
    /// </summary>
    public void InsertStructuralLine(string word, int index)
    {
        var newLine = CreateLine(word);
        newLine.LineId = Guid.NewGuid();
        if (index >= Words.Count)
            Words.Add(newLine);
        else
            Words.Insert(index, newLine);
        MarkContentDirty();
        MarkLinePropertiesDirty();
        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(CharCount));
    }

    public void AddWord(string word, int? index = null)
    {
        InsertStructuralLine(word, index ?? Words.Count);
    }

    /// <summary>
    /// Puts mergedText into the target row, then deletes the removedRowCount rows right after it.
    /// Each removal uses the same position because the list shifts up: with target 2 and count 3,
    /// the original rows 3, 4 and 5 go. If fewer rows follow, the extra iterations do nothing. Each
    /// removed row is stashed by RemoveWord.
    /// </summary>
    public void ApplyRowMerge(int mergeTargetIndex, string mergedText, int removedRowCount)
    {
        if (mergeTargetIndex < 0 || mergeTargetIndex >= Words.Count || removedRowCount <= 0)
            return;

        var target = Words[mergeTargetIndex];
        target.Words = mergedText;
        MarkContentDirty();
        MarkLinePropertiesDirty();
        NotifyWordUiChanged(mergeTargetIndex);
        target.Raise(nameof(OcrWord.Words));
        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(CharCount));

        for (var i = 0; i < removedRowCount; i++)
        {
            var removeAt = mergeTargetIndex + 1;
            if (removeAt < Words.Count)
                RemoveWord(removeAt);
        }
    }

    /// <summary>
    /// Keys a copy of each line's text (null becomes empty), status and location by LineId. Call
    /// this before a structural edit and pass the result to ApplyLocationStatusAfterStructure
    /// afterwards.
    /// </summary>
    public Dictionary<Guid, OcrLineSnapshot> CaptureLineSnapshot()
    {
        EnsureLineIds();
        return Words.ToDictionary(
            line => line.LineId,
            line => new OcrLineSnapshot(
                line.Words ?? string.Empty,
                line.LocationStatus,
                CloneLocation(line.Location)));
    }

    /// <summary>
    /// Lines without a snapshot, and lines that are Manual before or after, are skipped. Unchanged
    /// text restores the old status and geometry. Changed text first tries the stash by exact text.
    /// If that misses and the old line had geometry and was not Miss, the old snapshot is stashed
    /// and the line is marked Edit, keeping its current Location.
    /// </summary>
    public void ApplyLocationStatusAfterStructure(IReadOnlyDictionary<Guid, OcrLineSnapshot> before)
    {
        foreach (var (index, line) in Words.Select((line, i) => (i, line)))
        {
            if (!before.TryGetValue(line.LineId, out var previous))
                continue;

            if (line.LocationStatus == LocationStatusEnum.Manual ||
                previous.Status == LocationStatusEnum.Manual)
                continue;

            var previousText = previous.Text;
            var currentText = line.Words ?? string.Empty;
            if (previousText == currentText)
            {
                // Missing or empty old geometry becomes a fresh empty location, never null.
                var geometry = previous.Location != null && !previous.Location.IsEmpty
                    ? CloneLocation(previous.Location)
                    : new WordLocation();

                // Writes and notifies only when status or geometry really differ, within
                // LocationEqual's 0.01 tolerance.
                if (line.LocationStatus != previous.Status ||
                    (previous.Location != null &&
                     !LocationEqual(line.Location, previous.Location)))
                {
                    line.LocationStatus = previous.Status;
                    line.Location = geometry;
                    NotifyWordUiChanged(index);
                }

                continue;
            }

            // 模糊字典继判
            if (TryFuzzyResolveLocation(line, currentText))
            {
                NotifyWordUiChanged(index);
                continue;
            }

            // 字典无命中，保留原行位置 → 编辑态预填（仅要求原行有有效坐标）
            var hasPrevGeo = previous.Status != LocationStatusEnum.Miss
                && previous.Location != null
                && !previous.Location.IsEmpty;
            if (hasPrevGeo)
            {
                // Stashing under the old text lets a later retype of that text recover this
                // geometry through TryFuzzyResolveLocation or CreateLine.
                RegisterEditedLocation(previous);
                line.LocationStatus = LocationStatusEnum.Edit;
                NotifyWordUiChanged(index);
            }
        }
        MarkContentDirty();
        MarkLinePropertiesDirty();
        OnPropertyChanged(nameof(IsModified));
    }

    /// <summary>
    /// getLineText gets 1-based numbers, so the line at index 0 is read with getLineText(1). Each
    /// line goes through SyncLineText and raises its own notifications.
    /// </summary>
    public void SyncAllLineTexts(Func<int, string> getLineText)
    {
        for (var i = 0; i < Words.Count; i++)
            SyncLineText(i, getLineText(i + 1));
    }

    /// <summary>
    /// Matches only on the hash code of the exact text and accepts only a Normal entry. On success
    /// it copies that entry's text and geometry into the line, and the entry stays in the stash.
    /// </summary>
    private bool TryFuzzyResolveLocation(OcrWord line, string? text)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        if (!_ocrData.TryGetValue(text.GetHashCode(), out var maxEntry)
            || maxEntry?.LocationStatus != LocationStatusEnum.Normal)
            return false;

        line.Words = maxEntry.Words;
        line.Location = CloneLocation(maxEntry.Location);
        line.LocationStatus = LocationStatusEnum.Normal;
        return true;
    }

    /// <summary>
    /// Empty text is not stashed. A later edit with the same text overwrites the earlier entry.
    /// </summary>
    private void RegisterEditedLocation(OcrLineSnapshot edited)
    {
        if (string.IsNullOrEmpty(edited.Text))
            return;
        var key = edited.Text.GetHashCode();
        _ocrData[key] = new OcrWord
        {
            Words = edited.Text,
            Location = CloneLocation(edited.Location),
            LocationStatus = edited.Status,
        };
    }
    /// <summary>
    /// Two nulls count as equal and a single null as unequal. Otherwise each coordinate may differ
    /// by less than 0.01, so Left values 10.004 and 10.0 match.
    /// </summary>
    private static bool LocationEqual(WordLocation? a, WordLocation? b)
    {
        if (a == null || b == null)
            return ReferenceEquals(a, b);
        const double eps = 0.01;
        return Math.Abs(a.Left - b.Left) < eps
            && Math.Abs(a.Top - b.Top) < eps
            && Math.Abs(a.Width - b.Width) < eps
            && Math.Abs(a.Height - b.Height) < eps;
    }

    /// <summary>
    /// Null becomes an empty location, so callers always get a new non-null object.
    /// </summary>
    private static WordLocation CloneLocation(WordLocation? location)
    {
        if (location == null)
            return new WordLocation();
        return new WordLocation
        {
            Left = location.Left,
            Top = location.Top,
            Width = location.Width,
            Height = location.Height,
        };
    }

    /// <summary>
    /// A stash hit is removed and its location, status and view flag are reused, with the location
    /// object shared rather than copied. On a miss the line gets empty geometry, Miss status and
    /// IsView true.
    /// </summary>
    private OcrWord CreateLine(string? word)
    {
        if (!string.IsNullOrEmpty(word) && _ocrData.Remove(word.GetHashCode(), out var match) && match != null)
        {
            return new OcrWord
            {
                Words = word,
                Location = match.Location ?? new WordLocation(),
                LocationStatus = match.LocationStatus,
                IsView = match.IsView,
            };
        }

        return new OcrWord
        {
            Words = word,
            Location = new WordLocation(),
            LocationStatus = LocationStatusEnum.Miss,
            IsView = true
        };
    }

    /// <summary>
    /// Only the paragraph flag, text and status of each line are hashed, so a change to geometry
    /// alone or to IsView leaves the hash as it was. The result is an uppercase 64-character hex
    /// string, cached until MarkContentDirty. An empty list returns the empty string and leaves the
    /// stale flag set.
    /// </summary>
    private string GetContentHash()
    {
        if (!_isHashUpdate && _contentHash != null)
            return _contentHash;
        if (Words.Count == 0)
            return string.Empty;
        using var sha256 = SHA256.Create();
        var sb = new StringBuilder(Words.Count * 50);
        foreach (var line in Words)
        {
            sb.Append(line.IsParagraphStart);
            sb.Append('|');
            sb.Append(line.Words);
            sb.Append('|');
            sb.Append(line.LocationStatus);
        }

        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        _contentHash = BitConverter.ToString(hash).Replace("-", "");
        _isHashUpdate = false;
        return _contentHash;
    }

    private void MarkContentDirty() => _isHashUpdate = true;

    private void MarkLinePropertiesDirty()
    {
        _paragraphStartLinesDirty = true;
        _locationLinesDirty = true;
        _unreadLinesDirty = true;
    }

    /// <summary>
    /// Joins the lines with "\n". A null line text gives an empty line.
    /// </summary>
    public string GetDocument()
    {
        return string.Join("\n", Words.Select(x => x.Words));
    }

    /// <summary>
    /// Replacing the whole collection, including by JSON deserialization, triggers OnWordsChanged,
    /// which resets the baseline.
    /// </summary>
    [ObservableProperty]
    [property: JsonPropertyName("words_result")]
    private ObservableCollection<OcrWord> _words = [];

    /// <summary>
    /// 段落数
    /// </summary>
    [ObservableProperty] private int _paragraphCount = -1;

    /// <summary>
    /// Read from JSON; the edit methods here do not keep it in step with Words.
    /// </summary>
    [JsonPropertyName("words_result_num")] public int WordCount { get; set; }

    /// <summary>
    /// 图片方向
    /// </summary>
    [JsonPropertyName("image_orientation_label")]
    public string ImageOrientationLabel { get; set; }

    /// <summary>
    /// 方向置信度
    /// </summary>
    [JsonPropertyName("image_orientation_score")]
    public double ImageOrientationScore { get; set; }


    /// <summary>
    /// 识别次数（第几次的结果）
    /// </summary>
    [JsonPropertyName("recognition_count")]
    public int RecognitionCount { get; set; }

    /// <summary>
    /// 是否长截图
    /// </summary>
    [JsonPropertyName("is_long_screenshot")]
    public bool IsLongScreenshot { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    [JsonPropertyName("file_name")]
    public string FileName { get; set; }

    /// <summary>
    /// 批量替换标记
    /// </summary>
    public bool IsBatchReplaced { get; set; }

    /// <summary>
    /// 错字检查数量
    /// </summary>
    public int SpellCheckCount { get; set; }


    /// <summary>
    /// 实际段落数
    /// </summary>
    public int ActualParagraphCount => Words.Count(x => x.IsParagraphStart);

    /// <summary>
    /// 字数
    /// </summary>
    public int CharCount => Words.Sum(x => x.Words.CountTibetanAndChineseChars());

    /// <summary>
    /// ParagraphCount starts at -1 and ActualParagraphCount is never negative, so this is false
    /// until ParagraphCount is assigned.
    /// </summary>
    public bool PassParagraphCount()
    {
        return ActualParagraphCount == ParagraphCount;
    }

    /// <summary>
    /// 未查看行
    /// </summary>
    public int[] GetUnView() => Words.Where(w => !w.IsView).Select(w => w.Number).ToArray();

    /// <summary>
    /// 刷新视图状态
    /// </summary>
    /// <param name="isShow">是否显示已查看行</param>
    /// <param name="reviewMode">复查模式</param>
    public void FlushViewToUi(bool isShow, bool reviewMode)
    {
        // Review mode forces display. When display stays off, IsViewToUi is left unchanged;
        // otherwise it becomes the inverse of each line's IsView.
        if (reviewMode)
            isShow = true;
        if (!isShow)
            return;
        foreach (var word in Words)
        {
            word.IsViewToUi = !word.IsView;
        }
    }

    /// <summary>
    /// IsModified then stays true until Save, even if the content returns to the baseline.
    /// </summary>
    public void SetOcrFlag()
    {
        OcrFlag = true;
        IsModified = true;
    }

    /// <summary>
    /// Setting IsModified to false records the current hash as the baseline, and clearing OcrFlag
    /// then lets the getter report false.
    /// </summary>
    public void Save()
    {
        IsModified = false;
        OcrFlag = false;
    }

    /// <summary>
    /// Emptying the stash keeps cleared lines from giving their geometry to lines added later.
    /// </summary>
    public void Clear()
    {
        Words.Clear();
        _ocrData.Clear();
        MarkContentDirty();
        MarkLinePropertiesDirty();
        OnPropertyChanged(nameof(IsModified));
    }

    /// <summary>
    /// Before it is removed, the line is stashed under its GetCurrentHash value. An out-of-range
    /// index is ignored.
    /// </summary>
    public void RemoveWord(int index)
    {
        if (index >= 0 && index < Words.Count)
        {
            _ocrData[Words[index].GetCurrentHash()] = Words[index];
            Words.RemoveAt(index);
            MarkContentDirty();
            MarkLinePropertiesDirty();
            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(CharCount));
            OnPropertyChanged(nameof(ActualParagraphCount));
        }
    }

    /// <summary>
    /// Despite its name, lineNumber is a 0-based index. Toggling the paragraph flag changes the
    /// hash, so the content is marked dirty.
    /// </summary>
    public void UpdateParagraph(int lineNumber)
    {
        if (lineNumber >= 0 && lineNumber < Words.Count)
        {
            Words[lineNumber].IsParagraphStart = !Words[lineNumber].IsParagraphStart;
            Words[lineNumber].IsView = true;
            MarkContentDirty();
            MarkLinePropertiesDirty();
            OnPropertyChanged(nameof(Words));
            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(ActualParagraphCount));
        }
    }

    /// <summary>
    /// Takes a 0-based index. Only the unread cache is invalidated, because IsView is not part of
    /// the hash and so does not affect IsModified.
    /// </summary>
    public void MarkReadLine(int lineNumber)
    {
        if (lineNumber >= 0 && lineNumber < Words.Count)
        {
            Words[lineNumber].IsView = true;
            _unreadLinesDirty = true;
            OnPropertyChanged(nameof(UnreadLines));
        }
    }

    public void NotifyWordUiChanged(int index)
    {
        if (index < 0 || index >= Words.Count)
            return;
        NotifyWordUiChanged(Words[index]);
    }

    /// <summary>
    /// Raises only location-related properties on the line; a text change needs its own Raise.
    /// </summary>
    public void NotifyWordUiChanged(OcrWord word)
    {
        word.Raise(nameof(OcrWord.LocationStatus));
        word.RaiseLocationDependents();
    }

    /// <summary>
    /// Runs when Words is replaced. It fills in ids, invalidates the caches and takes the new
    /// content as the baseline, so a freshly loaded document reads as unmodified unless OcrFlag is
    /// set.
    /// </summary>
    partial void OnWordsChanged(ObservableCollection<OcrWord> value)
    {
        EnsureLineIds();
        MarkContentDirty();
        MarkLinePropertiesDirty();
        _savedContentHash = value.Count > 0 ? GetContentHash() : string.Empty;
        IsModified = false;
    }
}
