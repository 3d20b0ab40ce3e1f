/*
 * An Avalonia overlay that lets the user draw, move or resize one rectangle marking where the
 * target OCR word sits on the image, and passes the finished rectangle to the view model. Static
 * property handlers react to IsActive (hit testing, cursor, redraw) and to TargetWord (subscribe
 * to that word's change notifications and reload its rectangle). A left press picks a HitZone and
 * captures the pointer, moves rebuild _drawingRect from the press state, and release clamps the
 * box to the image size and applies it through LocationMarking before reloading from the word.
 * While a drag is running, change notifications from the word are ignored so the box is not reset
 * under the pointer. A right-click menu clears a manual location when the document reports a valid
 * location for the word's index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Peltebex.ProofMate.Features.ImageViewer.Controls;

/// <summary>
/// 人工画框定位层
/// </summary>
public partial class ManualLocationOverlay : UserControl
{
    /// <summary>
    /// HandleSize is only the drawn size of a handle; the side and corner sizes are the larger
    /// squares used for hit testing, so a handle can be grabbed a little outside its visible
    /// square.
    /// </summary>
    private const double HandleSize = 14;
    private const double SideHandleSize = 22;
    private const double CornerHandleSize = 26;

    /// <summary>
    /// An alpha of 40 out of 255 keeps the fill faint, so the image stays readable under the box.
    /// </summary>
    private static readonly IBrush MaskBrush = new SolidColorBrush(Color.FromArgb(40, 76, 175, 80));
    private static readonly IPen FramePen = new Pen(Brushes.LimeGreen, 2);
    /// <summary>
    /// This dashed outline is drawn over the solid frame only while a new box is being created.
    /// </summary>
    private static readonly IPen DrawingPen = new Pen(Brushes.LimeGreen, 2, DashStyle.Dash);
    private static readonly IBrush HandleFillBrush = Brushes.White;
    private static readonly IPen HandleStrokePen = new Pen(Brushes.LimeGreen, 1.5);

    /// <summary>
    /// When false, the control turns off hit testing and Render draws nothing, so the overlay
    /// neither takes input nor shows a box.
    /// </summary>
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<ManualLocationOverlay, bool>(
            nameof(IsActive),
            defaultValue: false,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<OcrWord?> TargetWordProperty =
        AvaloniaProperty.Register<ManualLocationOverlay, OcrWord?>(
            nameof(TargetWord),
            defaultValue: null,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<OcrDocument?> OcrDocumentProperty =
        AvaloniaProperty.Register<ManualLocationOverlay, OcrDocument?>(
            nameof(OcrDocument),
            defaultValue: null,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// This view model receives the apply, clear and notify calls; every call goes through ?., so a
    /// null value drops them silently.
    /// </summary>
    public static readonly StyledProperty<ImageViewerViewModel?> LocationMarkingProperty =
        AvaloniaProperty.Register<ManualLocationOverlay, ImageViewerViewModel?>(
            nameof(LocationMarking),
            defaultValue: null,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<ManualLocationOverlay, IImage?>(
            nameof(ImageSource),
            defaultValue: null,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    private readonly MenuItem _cancelManualLocationMenuItem;

    /// <summary>
    /// This is the word currently subscribed to, kept apart from TargetWord so the previous word
    /// can still be unsubscribed after the property has changed.
    /// </summary>
    private OcrWord? _observedWord;
    /// <summary>
    /// None means no drag; any other value means the pointer is captured and _drawingRect holds the
    /// live box.
    /// </summary>
    private HitZone _drawState = HitZone.None;
    /// <summary>
    /// Each move recomputes the box from the press point and the rectangle at press time rather
    /// than adding steps, so small errors do not build up over a drag.
    /// </summary>
    private Point _dragStart;
    private Rect _dragStartRect;
    private Rect _drawingRect;

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public OcrWord? TargetWord
    {
        get => GetValue(TargetWordProperty);
        set => SetValue(TargetWordProperty, value);
    }

    public OcrDocument? OcrDocument
    {
        get => GetValue(OcrDocumentProperty);
        set => SetValue(OcrDocumentProperty, value);
    }

    public ImageViewerViewModel? LocationMarking
    {
        get => GetValue(LocationMarkingProperty);
        set => SetValue(LocationMarkingProperty, value);
    }

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    /// <summary>
    /// These handlers are registered once for the class and run for every instance when the
    /// property changes.
    /// </summary>
    static ManualLocationOverlay()
    {
        IsActiveProperty
            .Changed
            .AddClassHandler<ManualLocationOverlay>((overlay, _) => overlay.ApplyActiveState());

        TargetWordProperty
            .Changed
            .AddClassHandler<ManualLocationOverlay>((overlay, _) => overlay.AttachWord());
    }

    public ManualLocationOverlay()
    {
        InitializeComponent(true);

        _cancelManualLocationMenuItem = new MenuItem
        {
            Header = "取消人工定位",
            Command = new RelayCommand(CancelManualLocation)
        };

        var flyout = new MenuFlyout();
        flyout.Items.Add(_cancelManualLocationMenuItem);
        ContextFlyout = flyout;

        // The Changed handler does not run for the default false, so it is applied here; otherwise
        // hit testing would stay at the control default of on.
        ApplyActiveState();
    }

    private void CancelManualLocation()
    {
        // Clearing needs the word's index in the document, and it proceeds only when the document
        // reports a valid location there.
        if (OcrDocument == null || TargetWord == null) return;

        var wordIndex = GetCurrentWordIndex();
        if (wordIndex < 0 || !OcrDocument.HasValidLocation(wordIndex)) return;

        LocationMarking?.ClearManualLocation(OcrDocument, wordIndex);
        // The box and the menu state are reloaded so the cleared location shows at once.
        RefreshFromWord();
    }

    private void AttachWord()
    {
        // The old word must be unsubscribed first, or it would keep calling into this overlay
        // after being replaced.
        if (_observedWord != null)
        {
            _observedWord.PropertyChanged -= OnWordPropertyChanged;
        }

        _observedWord = TargetWord;

        if (_observedWord != null)
        {
            _observedWord.PropertyChanged += OnWordPropertyChanged;
        }

        RefreshFromWord();
    }

    private void OnWordPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to position-related properties trigger a reload.
        if (_drawState != HitZone.None)
        {
            // 拖动画框过程中绝不能重置框位置。
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(OcrWord.AdjustedLeft):
            case nameof(OcrWord.AdjustedTop):
            case nameof(OcrWord.AdjustedRight):
            case nameof(OcrWord.AdjustedBottom):
            case nameof(OcrWord.LeftOffset):
            case nameof(OcrWord.BottomOffset):
                RefreshFromWord();
                break;
        }
    }

    private void RefreshFromWord()
    {
        // Setting the state to None also ends any drag in progress, because moves only update the
        // box while the state is not None.
        _drawState = HitZone.None;
        _drawingRect = GetCurrentOarRect();
        RefreshContextMenu();
        InvalidateVisual();
    }

    private void RefreshContextMenu()
    {
        var index = GetCurrentWordIndex();
        // The menu item is enabled only when the word is found in the document (index 0 or more)
        // and that index has a valid location.
        _cancelManualLocationMenuItem.IsEnabled = OcrDocument != null && index >= 0 && OcrDocument.HasValidLocation(index);
    }

    private void ApplyActiveState()
    {
        IsHitTestVisible = IsActive;
        // The point (-1, -1) makes UpdateCursor return before hit testing, so a cursor is set here
        // only for a missing word or an empty box.
        UpdateCursor(new Point(-1, -1));
        // Render draws the box only while active, so leaving the mode redraws to remove it.
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!IsActive) return;

        if (TargetWord == null || OcrDocument == null)
        {
            // With no word or document to mark, the press only asks the view model to show its
            // prompt and is consumed.
            LocationMarking?.NotifySelectLineFirst();
            e.Handled = true;
            return;
        }

        var pointerPoint = e.GetCurrentPoint(this);

        if (pointerPoint.Properties.IsRightButtonPressed)
        {
            // The menu state is refreshed before checking it because the word's location may have
            // changed since the last refresh; the flyout opens only when clearing is possible.
            RefreshContextMenu();

            if (_cancelManualLocationMenuItem.IsEnabled)
            {
                FlyoutBase.ShowAttachedFlyout(this);
            }

            e.Handled = true;
            return;
        }

        if (!pointerPoint.Properties.IsLeftButtonPressed) return;

        _dragStart = pointerPoint.Position;

        var current = GetCurrentOarRect();

        // An existing box with positive size can only be edited: the press must hit a handle or
        // its interior. A press outside it is rejected with a notice rather than starting a new
        // box.
        if (current.Width > 0 && current.Height > 0)
        {
            _drawState = HitTestDragHandle(pointerPoint.Position, current);

            if (_drawState == HitZone.None)
            {
                LocationMarking?.NotifyCannotRedraw();
                e.Handled = true;
                return;
            }

            _dragStartRect = current;
            _drawingRect = current;
            Cursor = GetCursor(_drawState);
        }
        else
        {
            // With no usable box, the press starts a new one at zero size at the press point.
            _drawState = HitZone.Create;
            _dragStartRect = default;
            _drawingRect = new Rect(_dragStart, new Size(0, 0));
            Cursor = new Cursor(StandardCursorType.Cross);
        }

        // Capturing keeps move and release events coming even when the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_drawState != HitZone.None)
        {
            var pointerPoint = e.GetCurrentPoint(this);
            Point current = pointerPoint.Position;

            // For Create from (10,10) to (4,20), the result is Rect(4,10,6,10). For Move, with a
            // start rect of (10,10,50,20), a press at (30,20) and the pointer at (35,18), the
            // delta is (5,-2) and the result is (15,8,50,20).
            Rect next = _drawState switch
            {
                HitZone.Create => NormalizedRect(_dragStart, current),
                HitZone.Move => Offset(_dragStartRect, current - _dragStart),
                _ => ResizeRect(_dragStartRect, _drawState, current)
            };

            _drawingRect = next;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // The hover cursor is updated only when no drag is running.
        if (IsActive)
        {
            UpdateCursor(e.GetPosition(this));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A release with no drag started by this control is ignored.
        if (_drawState == HitZone.None) return;

        // Control coordinates are compared directly with the image size, so the box is kept within
        // the image's pixel bounds.
        var final = ClampToImage(_drawingRect);

        // A box that fails IsValidAdjustedRect is dropped, and the word's own rectangle is
        // restored by the reload below.
        if (WordLocationHelper.IsValidAdjustedRect(final) && OcrDocument != null && TargetWord != null)
        {
            LocationMarking?.ApplyManualLocation(OcrDocument, GetCurrentWordIndex(), final);
        }

        _drawState = HitZone.None;
        e.Pointer.Capture(null);

        // The display is reloaded from the word, not kept from _drawingRect, so the box shown is
        // whatever the word now reports after the view model handles the change.
        RefreshFromWord();
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (!IsActive || TargetWord == null) return;

        // During a drag the live box is drawn; otherwise the word's stored rectangle is.
        var rect = _drawState != HitZone.None ? _drawingRect : GetCurrentOarRect();
        if (rect.Width <= 0 || rect.Height <= 0) return;

        context.DrawRectangle(MaskBrush, FramePen, rect);

        // Handles are left out while creating, since a new box has nothing to resize yet.
        if (_drawState == HitZone.Create)
        {
            context.DrawRectangle(null, DrawingPen, rect);
            return;
        }

        DrawHandles(context, rect);
    }

    private static void DrawHandles(DrawingContext context, Rect rect)
    {
        foreach (var point in GetHandlePoints(rect))
        {
            context.DrawRectangle(HandleFillBrush, HandleStrokePen, point);
        }
    }

    private void UpdateCursor(Point point)
    {
        if (!IsActive) return;

        if (TargetWord == null)
        {
            Cursor = new Cursor(StandardCursorType.Arrow);
            return;
        }

        var rect = GetCurrentOarRect();

        if (rect.Width <= 0 || rect.Height <= 0)
        {
            Cursor = new Cursor(StandardCursorType.Cross);
            return;
        }

        // A negative X is the "no pointer position" marker passed by ApplyActiveState.
        if (point.X < 0) return;

        var state = HitTestDragHandle(point, rect);
        Cursor = state == HitZone.None ? new Cursor(StandardCursorType.Arrow) : GetCursor(state);
    }

    private static Cursor GetCursor(HitZone state)
    {
        return state switch
        {
            HitZone.Move => new Cursor(StandardCursorType.DragMove),
            HitZone.TopLeft => new Cursor(StandardCursorType.TopLeftCorner),
            HitZone.TopRight => new Cursor(StandardCursorType.TopRightCorner),
            HitZone.BottomRight => new Cursor(StandardCursorType.BottomRightCorner),
            HitZone.BottomLeft => new Cursor(StandardCursorType.BottomLeftCorner),
            HitZone.Top => new Cursor(StandardCursorType.TopSide),
            HitZone.Right => new Cursor(StandardCursorType.RightSide),
            HitZone.Bottom => new Cursor(StandardCursorType.BottomSide),
            HitZone.Left => new Cursor(StandardCursorType.LeftSide),
            HitZone.Create => new Cursor(StandardCursorType.Cross),
            _ => new Cursor(StandardCursorType.Arrow)
        };
    }

    private Rect GetCurrentOarRect()
    {
        return TargetWord != null ? WordLocationHelper.ToAdjustedRect(TargetWord.Location) : default;
    }

    private int GetCurrentWordIndex()
    {
        if (OcrDocument == null || TargetWord == null) return -1;
        return OcrDocument.Words.IndexOf(TargetWord);
    }

    /// <summary>
    /// Handles are tested before the interior, in GetStateHandles order, with corners first. On a
    /// small box, where a 26-wide corner square overlaps a 22-wide side square, the corner wins.
    /// </summary>
    private HitZone HitTestDragHandle(Point point, Rect rect)
    {
        foreach (var (state, handle) in GetStateHandles(rect))
        {
            if (handle.Contains(point)) return state;
        }

        if (rect.Contains(point)) return HitZone.Move;

        return HitZone.None;
    }

    private static IEnumerable<(HitZone State, Rect Handle)> GetStateHandles(Rect rect)
    {
        yield return (HitZone.TopLeft, MakeSquareHandle(new Point(rect.Left, rect.Top), CornerHandleSize));
        yield return (HitZone.TopRight, MakeSquareHandle(new Point(rect.Right, rect.Top), CornerHandleSize));
        yield return (HitZone.BottomRight, MakeSquareHandle(new Point(rect.Right, rect.Bottom), CornerHandleSize));
        yield return (HitZone.BottomLeft, MakeSquareHandle(new Point(rect.Left, rect.Bottom), CornerHandleSize));
        yield return (HitZone.Top, MakeSquareHandle(new Point(rect.Center.X, rect.Top), SideHandleSize));
        yield return (HitZone.Right, MakeSquareHandle(new Point(rect.Right, rect.Center.Y), SideHandleSize));
        yield return (HitZone.Bottom, MakeSquareHandle(new Point(rect.Center.X, rect.Bottom), SideHandleSize));
        yield return (HitZone.Left, MakeSquareHandle(new Point(rect.Left, rect.Center.Y), SideHandleSize));
    }

    /// <summary>
    /// These are the same eight positions as GetStateHandles, but at the drawn size.
    /// </summary>
    private static IEnumerable<Rect> GetHandlePoints(Rect rect)
    {
        yield return MakeSquareHandle(new Point(rect.Left, rect.Top), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Right, rect.Top), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Right, rect.Bottom), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Left, rect.Bottom), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Center.X, rect.Top), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Right, rect.Center.Y), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Center.X, rect.Bottom), HandleSize);
        yield return MakeSquareHandle(new Point(rect.Left, rect.Center.Y), HandleSize);
    }

    /// <summary>
    /// The square is centred on the point: (100,50) with size 26 gives Rect(87,37,26,26).
    /// </summary>
    private static Rect MakeSquareHandle(Point point, double size)
    {
        return new Rect(
            point.X - size / 2,
            point.Y - size / 2,
            size,
            size);
    }

    private static Rect NormalizedRect(Point startPoint, Point currentPoint)
    {
        var x = Math.Min(startPoint.X, currentPoint.X);
        var y = Math.Min(startPoint.Y, currentPoint.Y);
        var width = Math.Abs(currentPoint.X - startPoint.X);
        var height = Math.Abs(currentPoint.Y - startPoint.Y);
        return new Rect(x, y, width, height);
    }

    private static Rect Offset(Rect start, Vector delta)
    {
        return new Rect(
            start.X + delta.X,
            start.Y + delta.Y,
            start.Width,
            start.Height);
    }

    /// <summary>
    /// Only the edges that belong to the zone move, and the result is normalized, so dragging past
    /// the opposite edge flips the box. For example, with a start of left 10 and right 60, dragging
    /// Right to x 0 gives x 0 and width 10.
    /// </summary>
    private static Rect ResizeRect(Rect start, HitZone state, Point point)
    {
        var left = start.Left;
        var top = start.Top;
        var right = start.Right;
        var bottom = start.Bottom;

        switch (state)
        {
            case HitZone.TopLeft:
                left = point.X;
                top = point.Y;
                break;

            case HitZone.Top:
                top = point.Y;
                break;

            case HitZone.TopRight:
                right = point.X;
                top = point.Y;
                break;

            case HitZone.Right:
                right = point.X;
                break;

            case HitZone.BottomRight:
                right = point.X;
                bottom = point.Y;
                break;

            case HitZone.Bottom:
                bottom = point.Y;
                break;

            case HitZone.BottomLeft:
                left = point.X;
                bottom = point.Y;
                break;

            case HitZone.Left:
                left = point.X;
                break;
        }

        return NormalizedRect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Take an image of 100 by 80 and rect (90,70,30,20): x is clamped to at most 70 and y to at
    /// most 60, giving (70,60,30,20). The box is shifted inside rather than cropped. Only a box
    /// wider than the image is cut: a width of 150 gives x 0 and width 100.
    /// </summary>
    private Rect ClampToImage(Rect rect)
    {
        var source = ImageSource;
        if (source == null) return rect;

        var bounds = source.Size;
        if (bounds.Width <= 0 || bounds.Height <= 0) return rect;

        var x = Math.Clamp(rect.X, 0, Math.Max(0, bounds.Width - rect.Width));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, bounds.Height - rect.Height));
        var width = Math.Min(rect.Width, bounds.Width - x);
        var height = Math.Min(rect.Height, bounds.Height - y);
        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// 内部交互状态
    /// </summary>
    private enum HitZone
    {
        /// <summary>
        /// None means idle, Create means drawing a new box, Move means dragging the whole box, and
        /// the rest name the corner or edge being resized.
        /// </summary>
        None,
        Create,
        Move,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }
}
