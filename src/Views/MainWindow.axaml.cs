/*
 * The main editor window builds its view model and connects an AvaloniaEdit text editor to
 * process-wide singletons: a document accessor, line-selection sync, error navigator, text
 * markers, two margins and a line colorizer. It then forwards the editor's change, caret, typing,
 * key and wheel events to the view model. When the view model replaces its OCR document, the
 * editor gets a new TextDocument and each singleton is pointed at it. On load it sets up toasts,
 * loads a sample image, shows login, locates the search pane's tree grid and may reopen a recent
 * project folder.
 */
using System;
using System.ComponentModel;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Views.Uc;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;


namespace Peltebex.ProofMate.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The open code-completion popup, or null. It is cleared when the popup closes, so
    /// OnTextEntering only forwards keys to a popup that is still open.
    /// </summary>
    private CompletionWindow? _completionWindow;
    private readonly MainWindowViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();

        _vm = new MainWindowViewModel();
        DataContext = _vm;

        ImageViewer.DataContext = _vm;
        TextEditor.Options.HighlightCurrentLine = true;
        TextEditor.TextArea.TextView.NonPrintableCharacterBrush = Brushes.Red;

        // The event handlers below read these singletons through Instance, so each one is bound
        // here to this particular editor and view model.
        Singleton<AvaloniaEditDocumentAccessor>.Initialize(() => new AvaloniaEditDocumentAccessor(TextEditor));

        Singleton<AvaloniaEditLineSelectionSync>.Initialize(() => new AvaloniaEditLineSelectionSync(TextEditor, _vm));

        Singleton<ErrorNavigatorService>.Initialize(() => new ErrorNavigatorService(TextEditor));
        
        Singleton<TextMarkerService>.Initialize(() =>
            new TextMarkerService(TextEditor.Document, TextEditor.TextArea.TextView));
        


        // 添加段落边距，用于渲染段落号
        TextEditor.TextArea.LeftMargins.Insert(0, Singleton<ParagraphMargin>.Instance);
        // 添加一个边距用于渲染坐标与序号
        TextEditor.TextArea.LeftMargins.Insert(2, Singleton<LocationMargin>.Instance);

        TextEditor.TextArea.TextView.LineTransformers.Add(Singleton<UnreadLineBackgroundColorizer>.Instance);
        // The colorizer needs the current OCR document; MainWindowViewModelOnPropertyChanged
        // reassigns it whenever the view model replaces it.
        Singleton<UnreadLineBackgroundColorizer>.Instance.OcrDocument = _vm.OcrDocument;
        
        TextEditor.TextArea.TextView.BackgroundRenderers.Add(Singleton<TextMarkerService>.Instance);
        

        TextEditor.Document.Changed += OnEditorContentChanged;
        TextEditor.TextArea.Caret.PositionChanged += OnEditorCaretPositionChanged;
        TextEditor.TextArea.TextEntered += OnTextEntered;
        TextEditor.TextArea.TextEntering += OnTextEntering;

        TextEditor.TextArea.KeyDown += OnEditorKeyDownPreview;
        // Passing true for handledEventsToo lets this handler see wheel events the editor has
        // already consumed, so redraw and Ctrl+wheel zoom still work.
        TextEditor.AddHandler(InputElement.PointerWheelChangedEvent, OnEditorPointerWheelChanged,
            RoutingStrategies.Bubble, true);

        _vm.PropertyChanged += MainWindowViewModelOnPropertyChanged;
        
        // Only on macOS are window state changes forwarded to the view model.
        if (OperatingSystem.IsMacOS())
            PropertyChanged += Window_PropertyChanged;

        Loaded += MainWdowOnLoaded;
    }

    /// <summary>
    /// An async void handler: the outer try logs any exception to the console instead of letting it
    /// escape the handler.
    /// </summary>
    private async void MainWdowOnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            Singleton<WindowToastManager>.Initialize(() =>
                new WindowToastManager(TopLevel.GetTopLevel(this)) { MaxItems = 10 });

            // Sample image
            await _vm.LoadDefaultImageCommand.ExecuteAsync(MainWindowViewModel.HedgehogRelativePath);

            // Show login after UI is fully rendered
            _vm.ShowLoginCommand.Execute(null);

            // Tries the SearchPaneView's tree grid first. If that lookup throws, it looks up the
            // tree grid by name on this window. If neither is found, the accessor is not
            // initialized.
            try
            {
                if (this.FindControl<SearchPaneView>(nameof(SearchPaneView)) is { } searchPaneView)
                    Singleton<TreeGirdAccessor>.Initialize(() =>
                        new TreeGirdAccessor(searchPaneView.MyTreeGridControl));
            }
            catch
            {
                if (this.FindControl<TreeDataGrid>("MyTreeGridControl") is { } control)
                    Singleton<TreeGirdAccessor>.Initialize(() => new TreeGirdAccessor(control));
            }
            
            // Runs last, after login has been shown and the tree grid accessor has been set up.
            TryAutoOpenProject();
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    /// <summary>
    /// Opens the first recent folder only when auto-open is enabled, the list is not empty and the
    /// folder still exists on disk. Exceptions from the command are ignored, so the load handler
    /// carries on.
    /// </summary>
    private void TryAutoOpenProject()
    {
        if (!_vm.Config.AutoOpenProject)
            return;
        
        if(_vm.Config.RecentFolders.Count == 0)
            return;
        
        var folder = _vm.Config.RecentFolders[0];
        if (!System.IO.Directory.Exists(folder))
            return;
        
        try
        {
            // The command parameter is a two-element array holding this window and the folder
            // path.
            _vm.OpenHisDataFolderCommand.Execute(new object[] { this, folder });
        }
        catch (Exception)
        {
            // ignored
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        Loaded -= MainWdowOnLoaded;

        // Removes the shared toast manager that the load handler created.
        Singleton<WindowToastManager>.Instance.Uninstall();

        base.OnClosed(e);
    }

    private void OnEditorContentChanged(object? sender, DocumentChangeEventArgs e)
    {
        // Passes the change offset and the inserted and removed text, with null texts sent as
        // empty strings.
        _vm.OnDocumentChanged(e.Offset, e.InsertedText.Text ?? string.Empty, e.RemovedText.Text ?? string.Empty,
            Singleton<AvaloniaEditDocumentAccessor>.Instance);
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on AccessText or on a named element does not start a drag, so those elements
        // keep their own click behavior.
        if (e.Source is AccessText)
            return;

        if (e.Source is Border { Name: null } or TextBlock { Name: null })
        {
            var p = e.GetCurrentPoint(this);
            // Only an unnamed Border or TextBlock pressed with the left button starts a window
            // drag.
            if (p.Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        }
    }

    private void OnTitleBarPointerDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-clicking switches between normal and enlarged: full screen on macOS, maximized
        // elsewhere. A minimized window is left unchanged.
        switch (WindowState)
        {
            case WindowState.FullScreen:
                WindowState = WindowState.Normal;
                break;
            case WindowState.Maximized:
                WindowState = WindowState.Normal;
                break;
            case WindowState.Normal:

                if (OperatingSystem.IsMacOS())
                    WindowState = WindowState.FullScreen;
                else
                    WindowState = WindowState.Maximized;

                break;
            case WindowState.Minimized:
                break;
            default:
                break;
        }
    }

    private void OnEditorCaretPositionChanged(object? sender, EventArgs e)
    {
        // Keeps the view model, the line selection sync and the status text in step with the
        // caret.
        _vm.OnPositionChanged(Singleton<AvaloniaEditDocumentAccessor>.Instance);
        Singleton<AvaloniaEditLineSelectionSync>.Instance.SetActiveLine(TextEditor.TextArea.Caret.Line);

        Caret caret = TextEditor.TextArea.Caret;
        int start = TextEditor.SelectionStart;
        // For example, a selection starting at 10 with length 5 gives an end of 15.
        int end = start + TextEditor.SelectionLength;
        _vm.StatusText = $"行号：{caret.Line},列号：{caret.Column},总字符选择数：{TextEditor.SelectionLength + 1},选择开始索引：{start},选择结束索引：{end}";
    }

    private void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        // A completion popup opens only when the typed text matches the configured trigger
        // character exactly.
        if (e.Text != _vm.Config.TriggerChar)
            return;

        _completionWindow = new CompletionWindow(TextEditor.TextArea);
        _completionWindow.Closed += delegate { _completionWindow = null; };
        _completionWindow.CompletionList.CompletionData.AddRange(_vm.GetCompletionData());
        _completionWindow.Show();
    }

    private void OnTextEntering(object? sender, TextInputEventArgs e)
    {
        // While a popup is open, typing a character that is neither a letter nor a digit asks the
        // list to insert the selected item before that character goes in.
        if (!string.IsNullOrEmpty(e.Text) && _completionWindow != null)
            if (!char.IsLetterOrDigit(e.Text[0]))
                _completionWindow.CompletionList.RequestInsertion(e);
    }

    private void OnEditorKeyDownPreview(object? sender, KeyEventArgs e)
    {
        // The modifiers must be Control alone, so Ctrl+Shift+P does not match; the key is marked
        // handled so the editor ignores it.
        if (e is not null && e.KeyModifiers == KeyModifiers.Control && e.Key == Key.P)
        {
            e.Handled = true;
            Singleton<ParagraphMargin>.Instance.LineMarker(_vm.CurrentLine);
        }

        // F2 goes to the next error and is also marked handled.
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            _vm.JumpToNextErrorCommand.Execute(null);
        }
    }

    private void OnEditorPointerWheelChanged(object? o, PointerWheelEventArgs e)
    {
        // Text markers are redrawn on every wheel event, whether or not Control is held.
        Singleton<TextMarkerService>.Instance.Redraw();

        if (e.KeyModifiers != KeyModifiers.Control)
            return;

        // Each wheel step changes the font size by exactly one and never below 1. A zero vertical
        // delta counts as a downward step, so a size of 1 stays at 1.
        var delta = e.Delta.Y > 0 ? 1d : -1d;
        _vm.Config.FontSize = Math.Max(1d, _vm.Config.FontSize + delta);
    }

    private void MainWindowViewModelOnPropertyChanged(object? _, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.OcrDocument))
        {
            // The handler is removed from the old document before the swap and added to the new
            // one, so only the new document reports edits. Filling the new document with text does
            // not pass through OnDocumentChanged.
            TextEditor.Document.Changed -= OnEditorContentChanged;

            TextEditor.Document = new TextDocument(_vm.OcrDocument.GetDocument());
            TextEditor.Document.Changed += OnEditorContentChanged;

            // The margins, marker service and colorizer would otherwise keep drawing from the
            // replaced documents.
            Singleton<ParagraphMargin>.Instance.OcrDocument = _vm.OcrDocument;
            Singleton<LocationMargin>.Instance.OcrDocument = _vm.OcrDocument;
            Singleton<TextMarkerService>.Instance.Document = TextEditor.Document;
            Singleton<UnreadLineBackgroundColorizer>.Instance.OcrDocument = _vm.OcrDocument;
        }
        
        if(e.PropertyName == nameof(MainWindowViewModel.ShowSpace))
        {
            // Shows or hides space markers in the editor to match the view model.
            TextEditor.Options.ShowSpaces = _vm.ShowSpace;
        }
    }

    private void Window_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // MacOs窗口全屏后，点了叉号不会退出全屏
        if (e.Property == WindowStateProperty) _vm.WindowStateChangedCommand.Execute(WindowState);
    }
}
