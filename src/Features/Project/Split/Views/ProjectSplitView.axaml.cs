/*
 * Project split window. It lets users drag the selected files of one list into another
 * sub-project's lane. A left press on a list item records the start point. Once the pointer moves
 * at least 4 pixels on either axis, the list's selected files start a move drag under a private
 * data format. Drag-over accepts only that format above an element with a lane DataContext. A drop
 * builds a move request and hands it to the bindable MoveFilesCommand, if it can execute. The
 * window itself never changes the lanes.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Peltebex.ProofMate.Features.Project.Split.Views;

/// <summary>
/// 项目拆分窗口。文件可在子项目之间拖动，放下时通过 MoveFilesCommand 交给视图模型。
/// </summary>
public partial class ProjectSplitView : Window
{
    /// <summary>
    /// Private key for the drag payload, so drags from other sources are rejected.
    /// </summary>
    private const string DragFormat = "ProofMate.ProjectSplitFiles";

    /// <summary>
    /// Bindable from XAML, so the command comes from the view model through a binding.
    /// </summary>
    public static readonly StyledProperty<ICommand?> MoveFilesCommandProperty =
        AvaloniaProperty.Register<ProjectSplitView, ICommand?>(nameof(MoveFilesCommand));

    /// <summary>
    /// Set by a left press on a list item, and cleared when a drag starts or a press lands
    /// elsewhere.
    /// </summary>
    private Point? _dragStart;

    public ProjectSplitView()
    {
        InitializeComponent();
        // 列表项自己会处理按下事件，所以按隧道方式并接收已处理的事件
        AddHandler(PointerPressedEvent, OnPointerPressedForDrag, RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, OnPointerMovedForDrag, RoutingStrategies.Tunnel, true);
        AddHandler(DragDrop.DragOverEvent, OnLaneDragOver);
        AddHandler(DragDrop.DropEvent, OnLaneDrop);
    }

    public ICommand? MoveFilesCommand
    {
        get => GetValue(MoveFilesCommandProperty);
        set => SetValue(MoveFilesCommandProperty, value);
    }

    /// <summary>
    /// A press outside any ListBoxItem, or with another button, clears the start, so no drag can
    /// begin from empty space.
    /// </summary>
    private void OnPointerPressedForDrag(object? sender, PointerPressedEventArgs e)
    {
        _dragStart = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                     (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) is not null
            ? e.GetPosition(this)
            : null;
    }

    /// <summary>
    /// async void is required by the event signature. Moves without a recorded start or with the
    /// left button released are ignored.
    /// </summary>
    private async void OnPointerMovedForDrag(object? sender, PointerEventArgs e)
    {
        if (_dragStart is not { } start || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // 移动超过几个像素才开始拖动，单击仍然只是选择
        var delta = e.GetPosition(this) - start;
        // Both axes must stay under 4 pixels to count as a click. A move of (3, 5) starts the
        // drag, and (3, 3) does not.
        if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
        {
            return;
        }

        // Cleared first, so one press starts at most one drag.
        _dragStart = null;
        var listBox = (e.Source as Visual)?.FindAncestorOfType<ListBox>(true);
        // The payload is the list's whole selection, not only the item under the pointer. An empty
        // selection cancels.
        var files = listBox?.SelectedItems?.OfType<ProjectSplitFileItem>().ToList();
        if (files is not { Count: > 0 })
        {
            return;
        }

        var data = new DataObject();
        data.Set(DragFormat, files);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    /// <summary>
    /// The Move cursor shows only for this window's payload above a lane.
    /// </summary>
    private void OnLaneDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DragFormat) && FindLane(e.Source) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    /// <summary>
    /// The payload is the same list object placed into the drag data, so the type check matches
    /// only drags begun here.
    /// </summary>
    private void OnLaneDrop(object? sender, DragEventArgs e)
    {
        if (e.Data.Get(DragFormat) is not List<ProjectSplitFileItem> files || FindLane(e.Source) is not { } lane)
        {
            return;
        }

        var request = new ProjectSplitMoveRequest { Files = files, TargetLane = lane };
        // A null command or a false CanExecute ends the drop with nothing moved.
        if (MoveFilesCommand?.CanExecute(request) == true)
        {
            MoveFilesCommand.Execute(request);
        }
    }

    /// <summary>
    /// Walks up from the drop target to the first element whose DataContext is a lane, so a drop
    /// anywhere inside a lane counts.
    /// </summary>
    private static ProjectSplitLaneViewModel? FindLane(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors()
            .OfType<StyledElement>()
            .Select(element => element.DataContext)
            .OfType<ProjectSplitLaneViewModel>()
            .FirstOrDefault();
}
