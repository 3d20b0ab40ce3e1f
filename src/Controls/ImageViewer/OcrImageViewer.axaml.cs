/*
 * Shows a page image that the user can zoom and pan, and keeps the moved image within limits of
 * the viewer area. The styled properties expose the image, zoom, translation, OCR words, selection
 * and flags for binding. The zoom and pan handlers do not write to those properties: they read and
 * write the zoom and translation of the `Image` view model of a `MainWindowViewModel` data
 * context. A wheel turn rescales the translation around a focus point and then calls
 * `ClampTranslation`. A left-button drag adds pointer deltas and also clamps. `_lastDragPoint`
 * ties the pressed, moved and released handlers together: the press sets it and the release clears
 * it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Windows.Input;
using Avalonia;
using Peltebex.ProofMate.ViewModels;
using Avalonia.Interactivity;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls.ImageViewer
{
    /// <summary>
    /// An image viewer control for OCR that supports zoom and pan over a page image
    /// together with its recognized words.
    /// </summary>
    public partial class OcrImageViewer : UserControl
    {
        #region Avalonia StyledProperties

        /// <summary>
        /// The pixel `Size` of this image drives the fit-to-viewer arithmetic in `ClampTranslation`
        /// and in wheel zoom. A null image or one with zero size makes both of them fall back.
        /// </summary>
        public static readonly StyledProperty<Avalonia.Media.IImage?> ImageSourceProperty =
            AvaloniaProperty.Register<OcrImageViewer, Avalonia.Media.IImage?>(nameof(ImageSource));

        public static readonly StyledProperty<Avalonia.Media.IImage?> DefaultImageSourceProperty =
            AvaloniaProperty.Register<OcrImageViewer, Avalonia.Media.IImage?>(nameof(DefaultImageSource));

        /// <summary>
        /// Defaults to 1.0. The handlers work on the view model's zoom, and the wheel handler keeps
        /// it between 0.1 and 10.
        /// </summary>
        public static readonly StyledProperty<double> ZoomFactorProperty =
            AvaloniaProperty.Register<OcrImageViewer, double>(nameof(ZoomFactor), 1.0);

        public static readonly StyledProperty<double> TranslateXProperty =
            AvaloniaProperty.Register<OcrImageViewer, double>(nameof(TranslateX), 0.0);

        public static readonly StyledProperty<double> TranslateYProperty =
            AvaloniaProperty.Register<OcrImageViewer, double>(nameof(TranslateY), 0.0);

        public static readonly StyledProperty<System.Collections.Generic.IEnumerable<OcrWord>?> OcrWordsProperty =
            AvaloniaProperty.Register<OcrImageViewer, System.Collections.Generic.IEnumerable<OcrWord>?>(nameof(OcrWords));

        public static readonly StyledProperty<OcrWord?> SelectedWordProperty =
            AvaloniaProperty.Register<OcrImageViewer, OcrWord?>(nameof(SelectedWord));

        public static readonly StyledProperty<ICommand?> TextBoxSelectedCommandProperty =
            AvaloniaProperty.Register<OcrImageViewer, ICommand?>(nameof(TextBoxSelectedCommand));

        public static readonly StyledProperty<bool> IsBusyProperty =
            AvaloniaProperty.Register<OcrImageViewer, bool>(nameof(IsBusy), false);

        public static readonly StyledProperty<bool> EnablePictureWordProperty =
            AvaloniaProperty.Register<OcrImageViewer, bool>(nameof(EnablePictureWord), false);

        #endregion

        #region Public Properties

        public Avalonia.Media.IImage? ImageSource
        {
            get => GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public Avalonia.Media.IImage? DefaultImageSource
        {
            get => GetValue(DefaultImageSourceProperty);
            set => SetValue(DefaultImageSourceProperty, value);
        }

        public double ZoomFactor
        {
            get => GetValue(ZoomFactorProperty);
            set => SetValue(ZoomFactorProperty, value);
        }

        public double TranslateX
        {
            get => GetValue(TranslateXProperty);
            set => SetValue(TranslateXProperty, value);
        }

        public double TranslateY
        {
            get => GetValue(TranslateYProperty);
            set => SetValue(TranslateYProperty, value);
        }

        public System.Collections.Generic.IEnumerable<OcrWord>? OcrWords
        {
            get => GetValue(OcrWordsProperty);
            set => SetValue(OcrWordsProperty, value);
        }

        public OcrWord? SelectedWord
        {
            get => GetValue(SelectedWordProperty);
            set => SetValue(SelectedWordProperty, value);
        }

        public ICommand? TextBoxSelectedCommand
        {
            get => GetValue(TextBoxSelectedCommandProperty);
            set => SetValue(TextBoxSelectedCommandProperty, value);
        }

        public bool IsBusy
        {
            get => GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public bool EnablePictureWord
        {
            get => GetValue(EnablePictureWordProperty);
            set => SetValue(EnablePictureWordProperty, value);
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Holds the last pointer position in `ViewerArea` coordinates while a drag is active, and
        /// is null otherwise. Each move measures its delta from this point.
        /// </summary>
        private Point? _lastDragPoint;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the OcrImageViewer control.
        /// </summary>
        public OcrImageViewer()
        {
            // This loads the markup, which supplies the `ViewerArea` element that every handler
            // measures against.
            InitializeComponent();

            // Register events for zooming and reset via double click
            this.AddHandler(InputElement.PointerWheelChangedEvent, OnImagePointerWheelChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            // The trailing true on both registrations makes the handlers run even when a child
            // element has already marked the event handled.
            this.AddHandler(Gestures.DoubleTappedEvent, OnImageDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }

        #endregion

        #region Zoom & Pan Logic

        /// <summary>
        /// The screen left edge of the image is modelled as `TranslateX + px0 * zoom`, with width
        /// `displayW * zoom`. For example, with an 800x600 viewer, a 1000x500 image and zoom 2:
        /// scale is 0.8, the fitted image is 800x400, px0 = 0 and py0 = 100. X is then clamped to
        /// [-1400, 600] and Y to [-800, 200].
        /// </summary>
        private void ClampTranslation(ImageViewerViewModel vm, double? overrideZoom = null)
        {
            var vw = ViewerArea.Bounds.Width;
            var vh = ViewerArea.Bounds.Height;
            // Before layout has given the viewer a size, the translation is left unchanged.
            if (vw <= 0 || vh <= 0) return;

            // The wheel handler passes the new zoom explicitly. Drag calls omit it and use the
            // view model's current zoom.
            double zoom = overrideZoom ?? vm.ZoomFactor;

            double imgW = 0;
            double imgH = 0;
            var imgSource = ImageSource;
            if (imgSource != null)
            {
                var size = imgSource.Size;
                imgW = size.Width;
                imgH = size.Height;
            }

            // With no usable image size, the whole viewer is treated as the image and 200 px of it
            // must stay visible. `Math.Min` keeps the lower bound no higher than the upper one,
            // because `Math.Clamp` throws when min > max. That can happen when the zoomed viewer
            // is small.
            if (imgW <= 0 || imgH <= 0)
            {
                // Fallback only if image is completely unavailable
                double W_zoom = vw * zoom;
                double H_zoom = vh * zoom;

                double minTX = 200 - W_zoom;
                double maxTX = vw - 200;
                double minTY = 200 - H_zoom;
                double maxTY = vh - 200;

                vm.TranslateX = Math.Clamp(vm.TranslateX, Math.Min(minTX, maxTX), maxTX);
                vm.TranslateY = Math.Clamp(vm.TranslateY, Math.Min(minTY, maxTY), maxTY);
                return;
            }

            // Size of the image fitted into the viewer
            double scale = Math.Min(vw / imgW, vh / imgH);
            double displayW = imgW * scale;
            double displayH = imgH * scale;

            // Offset of the fitted image inside the viewer
            double px0 = (vw - displayW) / 2.0;
            double py0 = (vh - displayH) / 2.0;

            double zW = displayW * zoom;
            double zH = displayH * zoom;

            double minTranslateX, maxTranslateX;
            // When the zoomed image fits horizontally, the bounds keep its left edge at or right
            // of 0 and its right edge at or left of the viewer width.
            if (zW <= vw)
            {
                // Keep completely within screen
                minTranslateX = -(px0 * zoom);
                maxTranslateX = vw - (px0 * zoom + zW);
            }
            else
            {
                // Keep at least 200px visible
                minTranslateX = 200 - (px0 * zoom + zW);
                maxTranslateX = vw - 200 - (px0 * zoom);
            }

            double minTranslateY, maxTranslateY;
            if (zH <= vh)
            {
                minTranslateY = -(py0 * zoom);
                maxTranslateY = vh - (py0 * zoom + zH);
            }
            else
            {
                minTranslateY = 200 - (py0 * zoom + zH);
                maxTranslateY = vh - 200 - (py0 * zoom);
            }

            // Both axes are clamped independently, so one axis can be in "fit" mode while the
            // other is in "overflow" mode.
            vm.TranslateX = Math.Clamp(vm.TranslateX, minTranslateX, maxTranslateX);
            vm.TranslateY = Math.Clamp(vm.TranslateY, minTranslateY, maxTranslateY);
        }

        private void OnImagePointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (DataContext is MainWindowViewModel { Image: var vm })
            {
                double oldZoom = vm.ZoomFactor;
                // Each wheel event moves the zoom by a fixed 0.1 whatever the delta's size. A
                // positive Y zooms in, and any other Y, including 0, zooms out.
                double scaleDelta = e.Delta.Y > 0 ? 0.1 : -0.1;
                double newZoom = Math.Clamp(oldZoom + scaleDelta, 0.1, 10.0);

                // At the 0.1 or 10 limit the zoom does not change, so translation is left alone.
                // The event is still marked handled.
                if (Math.Abs(newZoom - oldZoom) > double.Epsilon)
                {
                    Point mousePos = e.GetPosition(ViewerArea);

                    // Adjust mouse focus point to lie inside the image's current bounds
                    Point focusPos = mousePos;
                    
                    double vw = ViewerArea.Bounds.Width;
                    double vh = ViewerArea.Bounds.Height;
                    
                    if (vw > 0 && vh > 0)
                    {
                        var imgSource = ImageSource;
                        if (imgSource != null)
                        {
                            var imgSize = imgSource.Size;
                            if (imgSize.Width > 0 && imgSize.Height > 0)
                            {
                                double sc = Math.Min(vw / imgSize.Width, vh / imgSize.Height);
                                double dW = imgSize.Width * sc;
                                double dH = imgSize.Height * sc;
                                
                                double px0 = (vw - dW) / 2.0;
                                double py0 = (vh - dH) / 2.0;
                                
                                // These edges use the same screen mapping as `ClampTranslation`,
                                // evaluated at the old zoom.
                                double currentLeft = vm.TranslateX + px0 * oldZoom;
                                double currentTop = vm.TranslateY + py0 * oldZoom;
                                double currentRight = currentLeft + dW * oldZoom;
                                double currentBottom = currentTop + dH * oldZoom;

                                bool isInsideX = mousePos.X >= currentLeft && mousePos.X <= currentRight;
                                bool isInsideY = mousePos.Y >= currentTop && mousePos.Y <= currentBottom;

                                double focusX = mousePos.X;
                                double focusY = mousePos.Y;

                                // If the pointer is left or right of the image, a narrower image
                                // zooms around its own centre so it stays put. A wider image zooms
                                // around the nearest point on its edge.
                                if (!isInsideX)
                                {
                                    if (dW * oldZoom <= vw)
                                    {
                                        focusX = currentLeft + (dW * oldZoom / 2.0);
                                    }
                                    else
                                    {
                                        focusX = Math.Clamp(mousePos.X, currentLeft, currentRight);
                                    }
                                }

                                if (!isInsideY)
                                {
                                    if (dH * oldZoom <= vh)
                                    {
                                        focusY = currentTop + (dH * oldZoom / 2.0);
                                    }
                                    else
                                    {
                                        focusY = Math.Clamp(mousePos.Y, currentTop, currentBottom);
                                    }
                                }

                                focusPos = new Point(focusX, focusY);
                            }
                        }
                    }

                    double currentTx = vm.TranslateX;
                    double currentTy = vm.TranslateY;

                    // A non-positive old zoom is replaced by 1 to avoid dividing by zero or a
                    // negative scale.
                    double ratio = newZoom / (oldZoom <= 0 ? 1.0 : oldZoom);

                    // This keeps the content under the focus point fixed. For example, focus 400,
                    // translation 0 and zoom 1 to 1.1 give 400 + 1.1 × (0 − 400) = −40, and −40 +
                    // 1.1 × 400 = 400 again.
                    double newTx = focusPos.X + ratio * (currentTx - focusPos.X);
                    double newTy = focusPos.Y + ratio * (currentTy - focusPos.Y);

                    vm.TranslateX = newTx;
                    vm.TranslateY = newTy;
                    // The translation is written before the zoom, and the clamp then uses the new
                    // zoom, so the limits match the new scale.
                    vm.ZoomFactor = newZoom;

                    ClampTranslation(vm, newZoom);
                }
            }
            // The wheel is always consumed, so ancestors listening only for unhandled events do
            // not also scroll.
            e.Handled = true;
        }

        private void OnImageDoubleTapped(object? sender, TappedEventArgs e)
        {
            // No clamp is needed here. At zoom 1 with zero translation the fitted image sits fully
            // inside the viewer.
            if (DataContext is MainWindowViewModel { Image: var vm })
            {
                // Reset zoom and pan on double click (100% scale centered)
                vm.ZoomFactor = 1.0;
                vm.TranslateX = 0.0;
                vm.TranslateY = 0.0;
            }
            e.Handled = true;
        }

        private void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag, and other buttons leave the event unhandled.
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                _lastDragPoint = e.GetPosition(ViewerArea);
                // Capturing the pointer keeps move and release events coming to this element after
                // the pointer leaves it, so the drag ends cleanly.
                e.Pointer.Capture((IInputElement?)sender);
                e.Handled = true;
            }
        }

        private void OnImagePointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Any release ends the drag and frees the capture, whichever button was released.
            _lastDragPoint = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        private void OnImagePointerMoved(object? sender, PointerEventArgs e)
        {
            if (_lastDragPoint.HasValue)
            {
                // Requiring the left button to still be held stops panning if a release was never
                // delivered.
                if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    if (DataContext is MainWindowViewModel { Image: var vm })
                    {
                        Point currentPos = e.GetPosition(ViewerArea);
                        // The delta is in viewer coordinates and is added one to one, so the image
                        // follows the pointer at any zoom.
                        Vector delta = currentPos - _lastDragPoint.Value;

                        vm.TranslateX += delta.X;
                        vm.TranslateY += delta.Y;

                        ClampTranslation(vm);

                        // The reference point advances even when clamping has absorbed part of the
                        // move. Dragging back therefore responds at once instead of first undoing
                        // movement that was clamped away.
                        _lastDragPoint = currentPos;
                        e.Handled = true;
                    }
                }
            }
        }

        #endregion
    }
}
