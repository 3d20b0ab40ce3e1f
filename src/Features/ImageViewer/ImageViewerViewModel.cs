/*
 * View model for the page image pane. It holds the displayed bitmap, a fallback asset image and
 * the zoom and offsets, and shows the same main view model in a separate window when popped out.
 * In location-marking mode the user draws or clears a box for the selected line. Each change is
 * wrapped as an undoable operation and pushed onto the editor's undo stack. Text edits and box
 * edits then undo in one sequence, and Ctrl+Z/Ctrl+Y are taken over only while marking. The host
 * supplies the current file through a delegate and calls Reset when a project closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.ImageViewer;

/// <summary>
/// 图片查看：当前页图片、缩放平移、弹出窗口与手动坐标标注
/// </summary>
public partial class ImageViewerViewModel : ViewModelBase
{
    private readonly IToastService _toast;
    /// <summary>
    /// Null until AttachUndoStack is called. Until then, location changes still apply but cannot be
    /// undone.
    /// </summary>
    private UndoStack? _undoStack;

    [ObservableProperty]
    private Bitmap? _getImg;

    [ObservableProperty]
    private Bitmap? _defaultImg;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private double _zoomFactor = 1d;

    [ObservableProperty]
    private double _translateX;

    [ObservableProperty]
    private double _translateY;

    [ObservableProperty]
    private bool _isLocationMarkingMode;

    [ObservableProperty]
    private bool _isImagePoppedOut;

    /// <summary>
    /// The popped-out window while it is open. It is cleared by its Closed handler, so it is
    /// non-null exactly while the window exists.
    /// </summary>
    private Window? _popOutWindow;

    public ImageViewerViewModel(IToastService toast)
    {
        _toast = toast;
    }

    /// <summary>当前打开的文件（由主窗口组合时注入）</summary>
    public Func<FileDataInfo?>? GetCurrentOpenFile { get; set; }

    /// <summary>弹出窗口上次的中心位置（物理像素）</summary>
    public PixelPoint? SavedPopOutCenter { get; private set; }

    public void SavePopOutCenter(PixelPoint center) => SavedPopOutCenter = center;

    [RelayCommand]
    private async Task LoadDefaultImage(string path)
    {
        // The path is resolved inside the application's own resources, not on disk.
        await using var stream = AssetLoader.Open(new Uri($"avares://ProofMate/{path}"));
        DefaultImg = new Bitmap(stream);
    }

    /// <summary>
    /// Marking is offered only while a file is open. With no delegate set, the command stays
    /// disabled.
    /// </summary>
    private bool CanToggleLocationMarkingMode() => GetCurrentOpenFile?.Invoke() != null;

    [RelayCommand(CanExecute = nameof(CanToggleLocationMarkingMode))]
    private void ToggleLocationMarkingMode() => IsLocationMarkingMode = !IsLocationMarkingMode;

    /// <summary>
    /// 退出坐标标注模式
    /// </summary>
    /// <param name="notify">是否提示用户</param>
    public void ExitLocationMarkingMode(bool notify)
    {
        if (!IsLocationMarkingMode) return;
        IsLocationMarkingMode = false;
        if (notify)
            _toast.ShowInfo("已退出坐标标注");
    }

    /// <summary>
    /// 弹出/收回图片窗口；参数为主窗口视图模型（弹出窗口的数据上下文）
    /// </summary>
    [RelayCommand]
    private void TogglePopOut(object? mainViewModel)
    {
        // A second call closes the window. The Closed handler below then resets the state.
        if (_popOutWindow != null)
        {
            _popOutWindow.Close();
            return;
        }

        _popOutWindow = new Views.ImagePopOutWindow { DataContext = mainViewModel };
        // Closing by any route, including the window's own close button, clears the reference and
        // the popped-out flag.
        _popOutWindow.Closed += (_, _) =>
        {
            _popOutWindow = null;
            IsImagePoppedOut = false;
        };
        IsImagePoppedOut = true;
        _popOutWindow.Show();
    }

    /// <summary>
    /// 绑定编辑器的撤销栈，手动坐标的修改与文字编辑共用撤销/重做
    /// </summary>
    public void AttachUndoStack(UndoStack undoStack) => _undoStack = undoStack;

    /// <summary>
    /// 标注模式下处理 Ctrl+Z / Ctrl+Y，返回是否已处理
    /// </summary>
    public bool HandleUndoRedoKey(KeyEventArgs e)
    {
        // Only Ctrl alone counts. Ctrl+Shift+Z, or any key outside marking mode, falls through to
        // normal handling.
        if (!IsLocationMarkingMode || _undoStack == null || e.KeyModifiers != KeyModifiers.Control)
            return false;

        // Returns false when there is nothing to undo, so the key is not swallowed.
        if (e.Key == Key.Z && _undoStack.CanUndo)
        {
            _undoStack.Undo();
            return true;
        }

        if (e.Key == Key.Y && _undoStack.CanRedo)
        {
            _undoStack.Redo();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The drawn rectangle is converted to a word location and marked Manual.
    /// </summary>
    public void ApplyManualLocation(OcrDocument document, int index, Rect rect)
        => ChangeLocation(document, index, WordLocationHelper.FromAdjustedRect(rect), LocationStatusEnum.Manual);

    /// <summary>
    /// Clearing stores an empty location with Miss status, itself undoable.
    /// </summary>
    public void ClearManualLocation(OcrDocument document, int index)
        => ChangeLocation(document, index, new WordLocation(), LocationStatusEnum.Miss);

    /// <summary>
    /// Indices outside the word list are ignored. The old location, or an empty one if it was null,
    /// and the old status are captured before Redo applies the change, so Undo can restore them.
    /// The change is applied even without an undo stack.
    /// </summary>
    private void ChangeLocation(OcrDocument document, int index, WordLocation location, LocationStatusEnum status)
    {
        if (index < 0 || index >= document.Words.Count) return;
        var word = document.Words[index];
        var operation = new LocationChange(document, index, word.Location ?? new WordLocation(), word.LocationStatus, location, status);
        operation.Redo();
        _undoStack?.Push(operation);
    }

    public void NotifySelectLineFirst() => _toast.ShowWarning("请先在文本中选择要标注的行");

    public void NotifyCannotRedraw() => _toast.ShowWarning("当前行已有坐标，请先取消坐标再重新标注");

    /// <summary>
    /// 关闭项目时清空图片与标注状态
    /// </summary>
    public void Reset()
    {
        // Clears the image, view transform and marking state. The fallback image and any pop-out
        // window are left as they are.
        IsLocationMarkingMode = false;
        GetImg = null;
        ZoomFactor = 1d;
        TranslateX = 0d;
        TranslateY = 0d;
    }

    /// <summary>
    /// One undo step for one line's location. Redo re-applies the new state and Undo restores the
    /// old one, both through the document.
    /// </summary>
    private sealed class LocationChange(OcrDocument document, int index, WordLocation oldLocation, LocationStatusEnum oldStatus,
        WordLocation newLocation, LocationStatusEnum newStatus) : IUndoableOperation
    {
        public void Undo() => document.RestoreLocationState(index, oldLocation, oldStatus);

        public void Redo() => document.RestoreLocationState(index, newLocation, newStatus);
    }
}
