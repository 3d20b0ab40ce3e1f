/*
 * Sizes a pop-out image window so the current image fits the screen with its aspect ratio kept,
 * and remembers where the window was placed. The window takes its view model from the data context
 * and refits itself whenever the displayed image changes. Placement is based on a saved center
 * point in physical pixels. Moving or closing the window stores its center in the view model.
 * Opening or refitting turns that center back into a top-left position on the screen that contains
 * it, or centers the window when the saved point lies on no screen. A flag set around each move
 * made by the code keeps those moves from being saved back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Peltebex.ProofMate.Features.Shell;
using System;
using System.ComponentModel;
using System.Linq;

namespace Peltebex.ProofMate.Features.ImageViewer.Views;

public partial class ImagePopOutWindow : Window
{
    /// <summary>
    /// Margins are in device-independent units and are taken off the screen's working area before
    /// the image is fitted.
    /// </summary>
    private const double HorizontalMargin = 48d;
    private const double VerticalMargin = 32d;
    private const double MinimumWindowWidth = 320d;
    private const double MinimumWindowHeight = 240d;
    private const double DefaultWindowWidth = 800d;
    private const double DefaultWindowHeight = 600d;

    /// <summary>
    /// Null when the data context is not a MainWindowViewModel or its Image is null, and then
    /// nothing is saved or restored.
    /// </summary>
    private ImageViewerViewModel? _image;
    /// <summary>
    /// True while this code sets Position itself, so the PositionChanged handler does not store a
    /// center the code just computed.
    /// </summary>
    private bool _isRestoringWindowBounds;
    public ImagePopOutWindow()
    {
        InitializeComponent();
        DataContextChanged += HandleDataContextChanged;
        // Moves and closing share a save path, but the closing overload saves even while the flag
        // is set or the window is hidden.
        PositionChanged += SaveWindowBounds;
        Opened += HandleOpened;
        Closing += SaveWindowBounds;
        Closed += HandleClosed;
    }

    private void HandleOpened(object? sender, EventArgs e)
    {
        ApplyAspectFitSize();
        // A second placement is posted at Loaded priority, reusing the saved center with the size
        // set just above.
        ScheduleRestorePosition();
    }

    public void ApplyAspectFitSize(IImage? image = null)
    {
        (double imageWidth, double imageHeight) = GetImageSize(image ?? _image?.GetImg ?? _image?.DefaultImg);
        Screen? screen = GetPreferredScreen();

        double maxContentWidth;
        double maxContentHeight;
        if (screen == null)
        {
            maxContentWidth = DefaultWindowWidth;
            maxContentHeight = DefaultWindowHeight;
        }
        else
        {
            PixelRect workingArea = screen.WorkingArea;
            // The working area is in physical pixels, and dividing by scaling gives
            // device-independent units. For example, 3840 px at scaling 2 gives 1920, minus 96 for
            // the margins, so 1824.
            maxContentWidth = workingArea.Width / screen.Scaling - 2 * HorizontalMargin;
            maxContentHeight = workingArea.Height / screen.Scaling - 2 * HorizontalMargin - VerticalMargin;
        }

        (double contentWidth, double contentHeight) = FitAspectRatio(imageWidth, imageHeight, maxContentWidth, maxContentHeight);
        double windowWidth = contentWidth;
        double windowHeight = contentHeight + VerticalMargin;

        // Set before Width, Height and Position are assigned so that the resulting PositionChanged
        // events are ignored.
        _isRestoringWindowBounds = true;
        try
        {
            Width = windowWidth;
            Height = windowHeight;

            if (TryGetSavedWindowBounds(out PixelPoint position) && GetScreenForPosition(position) != null)
            {
                // The saved value is a center, so it is turned into a top-left corner using the
                // scaling of the screen that holds that center.
                Position = GetClampedPosition(position, windowWidth, windowHeight, GetResizingScaling(position));
            }
            else
            {
                CenterOnScreen(windowWidth, windowHeight, screen);
            }
        }
        finally
        {
            _isRestoringWindowBounds = false;
        }
    }

    private void ScheduleRestorePosition()
    {
        // Nothing is posted when there is no saved center or it lies on no current screen, so the
        // position from ApplyAspectFitSize stands.
        if (!TryGetSavedWindowBounds(out PixelPoint savedCenter) || GetScreenForPosition(savedCenter) == null)
        {
            return;
        }

        // The size is captured now, and the posted callback uses it even if Width or Height change
        // before it runs.
        double width = Width;
        double height = Height;
        Dispatcher.UIThread.Post(() =>
        {
            _isRestoringWindowBounds = true;
            try
            {
                Position = GetClampedPosition(savedCenter, width, height, GetResizingScaling(savedCenter));
            }
            finally
            {
                _isRestoringWindowBounds = false;
            }
        }, DispatcherPriority.Loaded);
    }

    private bool TryGetSavedWindowBounds(out PixelPoint position)
    {
        PixelPoint? savedCenter = _image?.SavedPopOutCenter;
        if (savedCenter.HasValue)
        {
            position = savedCenter.Value;
            return true;
        }

        position = default;
        return false;
    }

    private void SavePopOutCenter()
    {
        if (_image == null || Width <= 0 || Height <= 0)
        {
            return;
        }

        _image.SavePopOutCenter(GetCenter());
    }

    private void HandleClosed(object? sender, EventArgs e)
    {
        if (_image != null)
        {
            _image.PropertyChanged -= HandleImagePropertyChanged;
        }
    }

    private void HandleDataContextChanged(object? sender, EventArgs e)
    {
        if (_image != null)
        {
            _image.PropertyChanged -= HandleImagePropertyChanged;
        }

        // The old view model is unsubscribed before the new one is taken, so only the current view
        // model triggers refits.
        _image = (DataContext as MainWindowViewModel)?.Image;
        if (_image != null)
        {
            _image.PropertyChanged += HandleImagePropertyChanged;
        }
    }

    private void HandleImagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageViewerViewModel.GetImg)
            || e.PropertyName == nameof(ImageViewerViewModel.DefaultImg))
        {
            ApplyAspectFitSize();
        }
    }

    private void SaveWindowBounds(object? sender, PixelPointEventArgs e)
    {
        // Skipped while code-driven moves are in progress or the window is hidden.
        if (_isRestoringWindowBounds || !IsVisible)
        {
            return;
        }

        SavePopOutCenter();
    }

    private void SaveWindowBounds(object? sender, WindowClosingEventArgs e)
    {
        SavePopOutCenter();
    }

    private PixelPoint GetCenter()
    {
        // Width and Height are device-independent while Position is in pixels. At scaling 1.5,
        // Width 800 becomes 1200 px, so 600 is added to X.
        double scaling = GetScaling();
        double windowWidth = Width * scaling;
        double windowHeight = Height * scaling;
        return new PixelPoint(
            Position.X + (int)(windowWidth / 2d),
            Position.Y + (int)(windowHeight / 2d));
    }

    private static PixelPoint GetClampedPosition(PixelPoint position, double width, double height, double scaling)
    {
        // This is the inverse of GetCenter: half the scaled size is subtracted from the center, so
        // center X 1000 with a 1200 px width gives X 400.
        double contentWidth = width * scaling;
        double contentHeight = height * scaling;
        return new PixelPoint(
            position.X - (int)(contentWidth / 2d),
            position.Y - (int)(contentHeight / 2d));
    }

    private double GetScaling()
    {
        // Falls back to the primary screen, then to scaling 1 when no screen is known.
        Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        return screen == null ? 1d : screen.Scaling;
    }

    private double GetResizingScaling(PixelPoint position)
    {
        // Uses the scaling of the screen that contains the point, so a center saved on another
        // monitor converts with that monitor's scaling.
        Screen? screen = GetScreenForPosition(position);
        if (screen != null)
        {
            return screen.Scaling;
        }

        return GetScaling();
    }

    private Screen? GetPreferredScreen()
    {
        if (TryGetSavedWindowBounds(out PixelPoint position))
        {
            Screen? savedScreen = GetScreenForPosition(position);
            if (savedScreen != null)
            {
                return savedScreen;
            }
        }

        if (Owner == null)
        {
            return Screens.ScreenFromWindow(this) ?? Screens.Primary;
        }

        return Screens.ScreenFromWindow(Owner) ?? Screens.Primary;
    }

    private Screen? GetScreenForPosition(PixelPoint position)
    {
        foreach (Screen screen in Screens.All)
        {
            // Returns the first screen in Screens.All order whose bounds or working area contains
            // the point.
            if (screen.Bounds.Contains(position) || screen.WorkingArea.Contains(position))
            {
                return screen;
            }
        }

        return null;
    }

    private static (double Width, double Height) GetImageSize(IImage? image)
    {
        // A missing image or one with a zero dimension is treated as an 800 by 600 image.
        return image is { Size: { Width: > 0, Height: > 0 } imageSize }
            ? (imageSize.Width, imageSize.Height)
            : (DefaultWindowWidth, DefaultWindowHeight);
    }

    private static (double Width, double Height) FitAspectRatio(
        double imageWidth,
        double imageHeight,
        double maxContentWidth,
        double maxContentHeight)
    {
        maxContentWidth = Math.Max(maxContentWidth, MinimumWindowWidth);
        maxContentHeight = Math.Max(maxContentHeight, MinimumWindowHeight);

        // The smaller ratio makes both sides fit. A 4000x3000 image in 1824x1000 gives ratios
        // 0.456 and 0.333, so scale 0.333 yields about 1333x1000. Small images are scaled up the
        // same way.
        double scale = Math.Min(maxContentWidth / imageWidth, maxContentHeight / imageHeight);

        // The minimum sizes apply after scaling, so a very narrow or very flat image gets a window
        // that no longer matches its aspect ratio.
        return (
            Math.Max(imageWidth * scale, MinimumWindowWidth),
            Math.Max(imageHeight * scale, MinimumWindowHeight));
    }

    public void CenterOnScreen(double width, double height, dynamic? screen)
    {
        // A null screen falls back to the primary screen. If there is still none, Position is left
        // unchanged.
        screen ??= Screens.Primary;

        if (screen == null)
        {
            return;
        }

        double scaling = (double)screen.Scaling;
        PixelRect workingArea = screen.WorkingArea;
        double windowWidth = width * scaling;
        double windowHeight = height * scaling;
        // The pixel size is centered in the working area. A window larger than the area gets a
        // negative offset and starts before the area's edge.
        Position = new PixelPoint(
            workingArea.X + (int)((workingArea.Width - windowWidth) / 2d),
            workingArea.Y + (int)((workingArea.Height - windowHeight) / 2d));
    }
}
