/*
 * Holds one user's saved settings: sign-in values, editor and search font sizes, recent folders,
 * clipboard and quick input history, proofing and spell check switches, the overlay trigger,
 * export line-break options and file list display. Each property reads and writes its backing
 * field directly, with no checks or change notifications, so any validation or saving is left to
 * callers. The field initializers supply the default for any value a caller never sets.
 */
using System.Collections.Generic;

namespace Peltebex.ProofMate.Models;

public sealed class UserProfileConfig
{
    private string _token = string.Empty;
    private string _userName = string.Empty;
    private string _idStr = string.Empty;

    /// <summary>
    /// The default font family is looked up from the string table once, when the object is built,
    /// not on each read.
    /// </summary>
    private string _fontFamily = EditHistoryStrings.TextTable.GetDefaultFontFamily();
    private double _fontSize = 20;
    private double _searchFontSize = 14;

    /// <summary>
    /// The lists start empty rather than null, so callers can add to them at once. The setters
    /// store whatever reference they are given, so a null or shared list passed in is kept as is.
    /// </summary>
    private List<string> _recentFolders = new();
    private List<string> _clipboardHistory = new();
    private List<QuickInputEntry> _quickInputEntries = new();

    private string _lastOpenedFolder = string.Empty;

    /// <summary>
    /// Proof assist, vertical layout and the save check start off, while the open check starts on.
    /// </summary>
    private bool _enablePrrofAssist = false;
    private bool _isVerticalLayout = false;
    private bool _saveCheck = false;
    private bool _openCheck = true;

    private bool _showRightErrorView = true;
    private bool _showErrorUnderLine = true;
    /// <summary>
    /// Spell check types start as an empty list, so no types are selected by default.
    /// </summary>
    private List<int> _spellCheckTypeList = new List<int>();

    private bool _showTextOverlay = false;
    /// <summary>
    /// The default trigger string also comes from the string table when the object is built.
    /// </summary>
    private string _triggerChar = EditHistoryStrings.TextTable.GetEntry367();

    /// <summary>
    /// Both line-break options start false and are stored separately, so nothing here stops both
    /// from being true at once.
    /// </summary>
    private bool _removeAllLineBreaks;
    private bool _removeLineBreaksButKeepParagraphs;

    /// <summary>
    /// Deleting analyzable data on export and auto-opening a project start off, while locked files
    /// are shown by default.
    /// </summary>
    private bool _deleteAnalyzableDataOnExport;

    private bool _autoOpenProject;
    private bool _showLockedFiles = true;

    /// <summary>
    /// This field is never assigned here, so it holds the enum's zero value until it is set.
    /// </summary>
    private FileListViewMode _fileListViewMode;

    public string Token
    {
        get => _token;
        set => _token = value;
    }

    public string UserName
    {
        get => _userName;
        set => _userName = value;
    }

    public string IdStr
    {
        get => _idStr;
        set => _idStr = value;
    }

    public string FontFamily
    {
        get => _fontFamily;
        set => _fontFamily = value;
    }

    public double FontSize
    {
        get => _fontSize;
        set => _fontSize = value;
    }

    public double SearchFontSize
    {
        get => _searchFontSize;
        set => _searchFontSize = value;
    }

    /// <summary>
    /// The getter returns the live list, so any edit made through it changes this config directly.
    /// </summary>
    public List<string> RecentFolders
    {
        get => _recentFolders;
        set => _recentFolders = value;
    }

    public List<string> ClipboardHistory
    {
        get => _clipboardHistory;
        set => _clipboardHistory = value;
    }

    public List<QuickInputEntry> QuickInputEntries
    {
        get => _quickInputEntries;
        set => _quickInputEntries = value;
    }

    public string LastOpenedFolder
    {
        get => _lastOpenedFolder;
        set => _lastOpenedFolder = value;
    }

    public bool EnableProofAssist
    {
        get => _enablePrrofAssist;
        set => _enablePrrofAssist = value;
    }

    public bool IsVerticalLayout
    {
        get => _isVerticalLayout;
        set => _isVerticalLayout = value;
    }

    public bool SaveCheck
    {
        get => _saveCheck;
        set => _saveCheck = value;
    }

    public bool OpenCheck
    {
        get => _openCheck;
        set => _openCheck = value;
    }

    public bool ShowRightErrorView
    {
        get => _showRightErrorView;
        set => _showRightErrorView = value;
    }

    public bool ShowErrorUnderLine
    {
        get => _showErrorUnderLine;
        set => _showErrorUnderLine = value;
    }

    public List<int> SpellCheckTypeList
    {
        get => _spellCheckTypeList;
        set => _spellCheckTypeList = value;
    }

    public bool ShowTextOverlay
    {
        get => _showTextOverlay;
        set => _showTextOverlay = value;
    }

    public string TriggerChar
    {
        get => _triggerChar;
        set => _triggerChar = value;
    }

    public bool RemoveAllLineBreaks
    {
        get => _removeAllLineBreaks;
        set => _removeAllLineBreaks = value;
    }

    public bool RemoveLineBreaksButKeepParagraphs
    {
        get => _removeLineBreaksButKeepParagraphs;
        set => _removeLineBreaksButKeepParagraphs = value;
    }
    public bool DeleteAnalyzableDataOnExport
    {
        get => _deleteAnalyzableDataOnExport;
        set => _deleteAnalyzableDataOnExport = value;
    }

    public bool AutoOpenProject
    {
        get => _autoOpenProject;
        set => _autoOpenProject = value;
    }

    public bool ShowLockedFiles
    {
        get => _showLockedFiles;
        set => _showLockedFiles = value;
    }

    public FileListViewMode FileListViewMode
    {
        get => _fileListViewMode;
        set => _fileListViewMode = value;
    }

}
