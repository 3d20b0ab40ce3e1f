/*
 * Models one recognised OCR text unit as an observable object that two-way binding can edit.
 * Words, paragraph state, location and selection notify through SetProperty. Setting Location or
 * LocationStatus also raises the properties computed from them, so overlays drawn from the
 * Adjusted values follow the box. Fields filled only by the deserializer, such as Probability,
 * LanguageType and the vertex lists, have plain setters and raise no change events. JsonIgnore
 * keeps editor state such as caret, selection and Number out of serialized JSON.
 */
using System.Text.Json.Serialization;

namespace Peltebex.ProofMate.Models;

public class OcrWord:BaseObservableObject
{
    /// <summary>
    /// Number has a plain setter and is JsonIgnored, so it is set in code and never read from JSON,
    /// and changing it raises no notification.
    /// </summary>
    private int _number;
    
    [JsonIgnore]
    public int Number
    {
        get { return _number;}
        set{   _number = value;}
    }
        
    private string _words = string.Empty;
    [JsonPropertyName("words")]
    public string Words
    {
        get { return _words; }
        set { SetProperty(ref _words, value);}
    }
    
    private Guid _lineId;
    [JsonPropertyName("line_id")]
    public Guid LineId
    {
        get { return _lineId;}
        set { _lineId = value; }
    }

     private bool _isParagraphStart = false;
        [JsonPropertyName("is_paragraph_start")]
        public bool IsParagraphStart
        {
            get => _isParagraphStart;
            set
            {
                // IsShowParagraphStart is computed, so it is raised here only when SetProperty
                // reports that the value really changed.
                if (SetProperty(ref _isParagraphStart, value))
                {
                    this.Raise(x => x.IsShowParagraphStart);
                }
            }
        }
        /// <summary>
        /// This is false for words whose LocationStatus is Miss, so a paragraph marker is shown
        /// only for words that have a usable box.
        /// </summary>
        [JsonIgnore]
        public bool IsShowParagraphStart
        {
            get {return LocationStatus != LocationStatusEnum.Miss && IsParagraphStart; }
        }

        private WordLocation? _location;
        [JsonPropertyName("location")]
        public WordLocation? Location
        {
            get{ return _location; }
            set {if(SetProperty(ref _location, value))
                {
                    RaiseLocationDependents();
                }
            }
        }
        /// <summary>
        /// This lists every layout value derived from Location. Add any new computed geometry
        /// property here, or bound views will keep showing the old value after Location changes.
        /// </summary>
        internal void RaiseLocationDependents()
        {
            this.Raise(x=>x.AdjustedHeight);
            this.Raise(x => x.AdjustedHeightOver);
            this.Raise(x=>x.AdjustedHeight130);
            this.Raise(x=>x.AdjustedLeft);
            this.Raise(x => x.AdjustedLeftOver);
            this.Raise(x => x.AdjustedTop);
            this.Raise(x=>x.AdjustedTopOver);
            this.Raise(x=>x.AdjustedTopOver2);
            this.Raise(x=>x.AdjustedTopPop130);
            this.Raise(x=>x.AdjustedTopPopR130);
            this.Raise(x=>x.AdjustedWidth);
            this.Raise(x=>x.AdjustedWidthOver);
            this.Raise(x => x.AdjustedRight);
            this.Raise(x => x.AdjustedBottom);
            this.Raise(x => x.LeftOffset);
            this.Raise(x => x.BottomOffset);
        }
        
        private LocationStatusEnum _locationStatus = LocationStatusEnum.NotSet;
        public LocationStatusEnum LocationStatus
        {
            get
            {
                // This resolves the status lazily. NotSet becomes Miss when Location is null or
                // all zero; otherwise it stays NotSet. The result is written to the field without
                // notification, and a later Location change does not reset a cached Miss.
                if(_locationStatus == LocationStatusEnum.NotSet)
                {
                    if(Location == null || Location.IsEmpty)
                        _locationStatus = LocationStatusEnum.Miss;
                }           
                return _locationStatus;
            }
            set
            {
                // The setter goes through SetProperty and then raises IsShowParagraphStart,
                // because that property depends on whether the status is Miss.
                if (SetProperty(ref _locationStatus, value))
                {
                    this.Raise(x => x.IsShowParagraphStart);
                }
            }
        }
        /// <summary>
        /// 是否是当前选中句子
        /// </summary>
        public bool IsView { get; set; } = false;


        /// <summary>
        /// This returns the hash of Words, or -1 when Words is null. String hashes in .NET are
        /// randomized per process, so the value can only be compared within one run.
        /// </summary>
        public int GetCurrentHash()
        {
            return this.Words?.GetHashCode()?? -1;
        }
        
        /// <summary>
        /// CaretIndex, SelectionStart and SelectionEnd hold editor cursor state. They are
        /// JsonIgnored and notify, so the view and this object stay in sync.
        /// </summary>
        private int _caretIndex = 0;
        [JsonIgnore]
        public int CaretIndex
        {
            get{ return _caretIndex; }
            set{ SetProperty(ref _caretIndex, value);}
        }
        
        private int _selectionStart = 0;
        [JsonIgnore]
        public int SelectionStart
        {
            get{ return _selectionStart;}
            set{ SetProperty(ref _selectionStart, value); }
        }

        private int _selectionEnd = 0;
        [JsonIgnore]
        public int SelectionEnd
        {
            get { return _selectionEnd; }
            set { SetProperty(ref _selectionEnd, value); }
        }

   
        /// <summary>
        /// Probability and LanguageType are set from JSON only and raise no change notifications.
        /// </summary>
        private double _probability = 0.0;

        [JsonPropertyName("probability")]
        public double Probability
        {
            get{ return _probability; }
            set{ _probability = value; }
        }

        
        private string _languageType;

        [JsonPropertyName("language_type")]
        public string LanguageType
        {
            get { return _languageType; }
            set {  _languageType = value; }
        }

        private List<List<double>> _minFineGrainedVerticesLocation = new();

        [JsonPropertyName("min_finegrained_vertexes_location")]
        public List<List<double>> MinFineGrainedVerticesLocation
        {
            get { return _minFineGrainedVerticesLocation; }
            set {  _minFineGrainedVerticesLocation = value; }
        }

        private List<List<double>> _fineGrainedVertexesLocation = new();

        [JsonPropertyName("finegrained_vertexes_location")]
        public List<List<double>> FineGrainedVertexesLocation
        {
            get { return _fineGrainedVertexesLocation; }
            set {  _fineGrainedVertexesLocation = value; }
        }
        
        /// <summary>
        /// IsReplaced is a plain flag with no notification and is left out of JSON.
        /// </summary>
        private bool _isReplaced = false;
        [JsonIgnore]
        public bool IsReplaced
        {
            get { return _isReplaced; }
            set { _isReplaced=value ;}
        }

        #region 界面计算

        /// <summary>
        /// With BorderExpansion as E, Left 100 and Width 50 give AdjustedLeft 100−E, AdjustedWidth
        /// 50+2E and AdjustedRight 150+E. The box grows by E on each side.
        /// </summary>
        [JsonIgnore] public double AdjustedLeft => Location.Left - GlobalConstants.BorderExpansion;
        [JsonIgnore] public double AdjustedLeftOver => Location.Left - GlobalConstants.BorderExpansion - 100;
        [JsonIgnore] public double AdjustedTop => Location.Top - GlobalConstants.BorderExpansion;
        [JsonIgnore] public double AdjustedWidth => Location.Width + GlobalConstants.BorderExpansion * 2;//宽度
        /// <summary>
        /// This widens the expanded box by 200 and, together with AdjustedLeftOver shifting it left
        /// by 100, extends it by 100 on each side. It has no JsonIgnore, so the serializer writes
        /// it out.
        /// </summary>
        public double AdjustedWidthOver => Location.Width + GlobalConstants.BorderExpansion * 2 + 200;//宽度
        [JsonIgnore] public double AdjustedHeight => Location.Height + GlobalConstants.BorderExpansion * 2;
        /// <summary>
        /// This is 1.3 times the expanded height and is used for the taller popup placed above the
        /// word.
        /// </summary>
        [JsonIgnore] public double AdjustedHeight130 => AdjustedHeight * 1.3; 
        /// <summary>
        /// This places a popup just below the word, 0.97 of the expanded height down from Top plus
        /// E. AdjustedTopOver does the same with 0.95.
        /// </summary>
        [JsonIgnore] public double AdjustedTopPop130 => Location.Top + AdjustedHeight * 0.97 + GlobalConstants.BorderExpansion;
        /// <summary>
        /// This places the taller popup above the word, moving up from Top by 0.97 of
        /// AdjustedHeight130 and then by E. AdjustedTopOver2 uses 0.95 and has no JsonIgnore.
        /// </summary>
        [JsonIgnore] public double AdjustedTopPopR130 => Location.Top - AdjustedHeight130 * 0.97 - GlobalConstants.BorderExpansion;
        [JsonIgnore] public double AdjustedTopOver => Location.Top + AdjustedHeight * 0.95 + GlobalConstants.BorderExpansion;
        public double AdjustedTopOver2 => Location.Top - AdjustedHeight130 * 0.95 - GlobalConstants.BorderExpansion;
        [JsonIgnore] public double AdjustedHeightOver => AdjustedHeight * 1.5;
        [JsonIgnore] public double AdjustedRight => AdjustedLeft + AdjustedWidth;
        [JsonIgnore] public double AdjustedBottom => AdjustedTop + AdjustedHeight;
        // 框与文字之间的左、下边距
        [JsonIgnore] public double LeftOffset => Location.Left - AdjustedLeft;
        /// <summary>
        /// Both offsets simplify to BorderExpansion. For example, AdjustedBottom − (Top+Height) =
        /// (Top−E+Height+2E) − (Top+Height) = E.
        /// </summary>
        [JsonIgnore] public double BottomOffset => AdjustedBottom - (Location.Top + Location.Height);

        #endregion

        #region 界面交互
        
        /// <summary>
        /// IsSelected notifies so the view can redraw the selection highlight.
        /// </summary>
        private bool _isSelected = false;
        [JsonIgnore]
        public bool IsSelected
        {
            get{ return _isSelected;}
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        /// SpellView and SpellEdit have plain setters with no notification and no JsonIgnore.
        /// </summary>
        private bool _spellView = false;
        public bool SpellView
        {
            get { return _spellView; }
            set { _spellView = value; }
        }

        private bool _spellEdit = false;
        public bool SpellEdit
        {
            get { return _spellEdit; }
            set { _spellEdit = value; }
        }
        
        /// <summary>
        /// IsViewToUi raises no change notification, so a binding will not see updates to it.
        /// </summary>
        private bool _isViewToUi;
        /// <summary>
        /// 是否可视范围内
        /// </summary>
        [JsonIgnore]
        public bool IsViewToUi
        {
            get { return _isViewToUi; }
            set { _isViewToUi = value; }
        }

        #endregion
}
