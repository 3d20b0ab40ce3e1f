/*
 * A file pane control whose styled properties (open state, file list, selected file and three
 * commands) are set by the hosting view. In thumbnail mode each Image in the list loads its
 * picture asynchronously by ImageId through the Files view model of MainWindowViewModel whenever
 * the Image's DataContext changes. When Files raises a ThumbnailEpoch change, each Image in the
 * visual tree whose file is still in FileList reruns that same load. Replaced pictures therefore
 * refresh without rebuilding the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.Shell;

namespace Peltebex.ProofMate.Views.Uc;

public partial class FilePaneView : UserControl
{
    public static readonly StyledProperty<bool> IsPaneOpenProperty =
        AvaloniaProperty.Register<FilePaneView, bool>(nameof(IsPaneOpen));

    public static readonly StyledProperty<ObservableCollection<FileDataInfo>?> FileListProperty =
        AvaloniaProperty.Register<FilePaneView, ObservableCollection<FileDataInfo>?>(nameof(FileList));

    /// <summary>
    /// The TwoWay default means a bound view model property is updated when the user picks a file,
    /// without the binding having to name a mode.
    /// </summary>
    public static readonly StyledProperty<FileDataInfo?> SelectedFileProperty =
        AvaloniaProperty.Register<FilePaneView, FileDataInfo?>(nameof(SelectedFile),  defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> SetPanelStatusCommandProperty =
        AvaloniaProperty.Register<FilePaneView, ICommand?>(nameof(SetPanelStatusCommand));

    public static readonly StyledProperty<ICommand?> OpenSelectFolderCommandProperty =
        AvaloniaProperty.Register<FilePaneView, ICommand?>(nameof(OpenSelectFolderCommand));

    public static readonly StyledProperty<ICommand?> OpenImageCommandProperty =
        AvaloniaProperty.Register<FilePaneView, ICommand?>(nameof(OpenImageCommand));

    public FilePaneView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 缩略图模式：列表项（含复用的容器）换数据时按 ImageId 异步加载缩略图
    /// </summary>
    private async void OnThumbnailDataContextChanged(object? sender, EventArgs e)
    {
        if (sender is not Image image) return;
        // Cleared first so a reused container does not keep showing the previous item's thumbnail
        // while the new one loads. It also stays empty when the data context is not a file or the
        // view model is missing.
        image.Source = null;
        if (image.DataContext is not FileDataInfo file || DataContext is not MainWindowViewModel vm) return;
        try
        {
            var thumbnail = await vm.Files.LoadThumbnailAsync(file.ImageId);
            // The container may be reused for another file during the await, so the result is
            // applied only if the Image still shows the same file. A slow load therefore cannot
            // overwrite a newer thumbnail.
            if (ReferenceEquals(image.DataContext, file)) image.Source = thumbnail;
        }
        catch (Exception ex)
        {
            ex.Error();
        }
    }

    /// <summary>
    /// 替换图片后 FilePaneViewModel 提升 ThumbnailEpoch：已显示的缩略图按 ImageId 重新加载
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not MainWindowViewModel vm) return;
        // Removing before adding keeps a single subscription when the same view model is assigned
        // again, so each epoch change runs only one reload pass.
        vm.Files.PropertyChanged -= OnFilesPropertyChanged;
        vm.Files.PropertyChanged += OnFilesPropertyChanged;
    }

    private void OnFilesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property change from Files is ignored.
        if (e.PropertyName != nameof(FilePaneViewModel.ThumbnailEpoch) || sender is not FilePaneViewModel files) return;
        // 重新载入或关闭项目时列表先被清空，已离开列表的行不再加载
        foreach (var image in this.GetVisualDescendants().OfType<Image>())
        {
            if (image.DataContext is FileDataInfo file && files.FileList.Contains(file))
            {
                // Reuses the per-image loader, which clears the source and loads again by ImageId;
                // the loader does not read the event args passed here.
                OnThumbnailDataContextChanged(image, e);
            }
        }
    }

    public bool IsPaneOpen
    {
        get => GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public ObservableCollection<FileDataInfo>? FileList
    {
        get => GetValue(FileListProperty);
        set => SetValue(FileListProperty, value);
    }

    public FileDataInfo? SelectedFile
    {
        get => GetValue(SelectedFileProperty);
        set => SetValue(SelectedFileProperty, value);
    }

    public ICommand? SetPanelStatusCommand
    {
        get => GetValue(SetPanelStatusCommandProperty);
        set => SetValue(SetPanelStatusCommandProperty, value);
    }

    public ICommand? OpenSelectFolderCommand
    {
        get => GetValue(OpenSelectFolderCommandProperty);
        set => SetValue(OpenSelectFolderCommandProperty, value);
    }

    public ICommand? OpenImageCommand
    {
        get => GetValue(OpenImageCommandProperty);
        set => SetValue(OpenImageCommandProperty, value);
    }
}
