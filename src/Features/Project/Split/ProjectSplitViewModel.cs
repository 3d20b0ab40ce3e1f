/*
 * Drives a dialog that divides the open project's images into several groups (lanes) and exports
 * each group as its own sub-project. InitializeAsync loads and sorts the images, sets the allowed
 * ranges for the two split inputs, and builds the first set of lanes. The split commands then
 * rebuild the lanes from the files currently shown, and MoveFilesToLane lets files be dragged
 * between lanes. ConfirmSplit copies the lanes and hands them to the split service on a background
 * task. AttachHost must be called first, because OpenSplitDialogAsync and ConfirmSplit return
 * silently while no host is attached.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Features.Dialogs.Views;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Project.Split;

/// <summary>
/// 项目拆分窗口视图模型。
/// </summary>
public partial class ProjectSplitViewModel(
    ProjectStorageFacade projectStorage,
    ProjectSplitService splitService,
    IDialogService dialogs,
    IToastService toastService) : ViewModelBase
{
    /// <summary>
    /// 项目存储门面。
    /// </summary>
    private readonly ProjectStorageFacade _projectStorage = projectStorage;

    /// <summary>
    /// 拆分服务。
    /// </summary>
    private readonly ProjectSplitService _splitService = splitService;

    /// <summary>
    /// 对话框服务。
    /// </summary>
    private readonly IDialogService _dialogs = dialogs;

    /// <summary>
    /// 轻提示服务。
    /// </summary>
    private readonly IToastService _toastService = toastService;

    /// <summary>
    /// 项目宿主引用。
    /// </summary>
    private IProjectSplitHost? _host;

    /// <summary>
    /// 项目名称。
    /// </summary>
    private string _projectName = UiResources.UnnamedProject;

    /// <summary>
    /// 拆分是否完成。
    /// </summary>
    private bool _splitCompleted;

    /// <summary>
    /// 泳道最小数量边界值。
    /// </summary>
    private static readonly decimal LaneCountFloor = 2m;

    /// <summary>
    /// 每个泳道最小页数边界值。
    /// </summary>
    private static readonly decimal PagesPerLaneFloor = 1m;

    /// <summary>
    /// 拆分是否完成。
    /// </summary>
    public bool SplitCompleted
    {
        // Set to true only by ConfirmSplit, after the split service returns a result; it stays
        // false if the user cancels, picks no folder, or the split throws.
        get => _splitCompleted;
        private set => _splitCompleted = value;
    }

    /// <summary>
    /// 子项目数量最小值。
    /// </summary>
    [ObservableProperty]
    private decimal _subProjectCountMinimum = 2m;

    /// <summary>
    /// 子项目数量最大值。
    /// </summary>
    [ObservableProperty]
    private decimal _subProjectCountMaximum = 2m;

    /// <summary>
    /// 每个子项目页数最小值。
    /// </summary>
    [ObservableProperty]
    private decimal _pagesPerSubProjectMinimum = 1m;

    /// <summary>
    /// 每个子项目页数最大值。
    /// </summary>
    [ObservableProperty]
    private decimal _pagesPerSubProjectMaximum = 1m;

    /// <summary>
    /// 子项目数量。
    /// </summary>
    [ObservableProperty]
    private decimal? _subProjectCount = 2m;

    /// <summary>
    /// 每个子项目页数。
    /// </summary>
    [ObservableProperty]
    private decimal? _pagesPerSubProject = 1m;

    /// <summary>
    /// 拆分结果列集合。
    /// </summary>
    private readonly ObservableCollection<ProjectSplitLaneViewModel> _lanes = [];

    /// <summary>
    /// 拆分结果列。
    /// </summary>
    public ObservableCollection<ProjectSplitLaneViewModel> Lanes => _lanes;

    /// <summary>
    /// 限制属性值到指定范围。
    /// </summary>
    private static decimal ClampValue(decimal? value, decimal minimum, decimal maximum)
    {
        // A null value falls back to the minimum: with range 2..10, null gives 2 and 15 gives 10.
        // Math.Clamp throws if minimum exceeds maximum, so a maximum must never be set below its
        // minimum.
        return Math.Clamp(value ?? minimum, minimum, maximum);
    }

    /// <summary>
    /// 子项目数量变化时限制到有效范围。
    /// </summary>
    partial void OnSubProjectCountChanged(decimal? value)
    {
        var clamped = ClampValue(value, SubProjectCountMinimum, SubProjectCountMaximum);
        // Writing the clamped value raises this handler again, but then value equals clamped, so
        // the re-entry stops after one step. Changing only the minimum or maximum does not
        // re-clamp; ApplyCountRange does that explicitly.
        if (value != clamped)
        {
            SubProjectCount = clamped;
        }
    }

    /// <summary>
    /// 每个子项目页数变化时限制到有效范围。
    /// </summary>
    partial void OnPagesPerSubProjectChanged(decimal? value)
    {
        var clamped = ClampValue(value, PagesPerSubProjectMinimum, PagesPerSubProjectMaximum);
        // Same one-step re-entry as the count handler; for example, 9 pages with a maximum of 3 is
        // written back as 3.
        if (value != clamped)
        {
            PagesPerSubProject = clamped;
        }
    }

    /// <summary>
    /// 绑定项目宿主。
    /// </summary>
    public void AttachHost(IProjectSplitHost host)
    {
        _host = host;
    }

    /// <summary>
    /// 初始化拆分窗口数据。
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_projectStorage.IsPrfProjectOpen)
        {
            throw new InvalidOperationException(UiResources.PleaseOpenPrfProjectFirst);
        }

        // The flush completes before the project info and image list are read.
        // ConfigureAwait(false) means the rest of this method may continue off the UI thread.
        await _projectStorage.FlushPendingChangesAsync().ConfigureAwait(false);
        var projectInfo = await _projectStorage.GetProjectInfoAsync().ConfigureAwait(false);
        _projectName = string.IsNullOrWhiteSpace(projectInfo?.Name) ? UiResources.UnnamedProject : projectInfo.Name;
        var images = await _projectStorage.Repository.GetImagesAsync().ConfigureAwait(false);
        // This order fixes the first split: images are ordered by PageIndex, and ties are broken
        // by file name.
        var sortedImages = images.OrderBy(a => a.PageIndex).ThenBy(a => a.FileName).ToList();
        var allFiles = sortedImages.Select(a => new ProjectSplitFileItem
            {
                ImageBizId = a.ImageBizId,
                FileName = a.FileName,
                PageIndex = a.PageIndex
            }).ToList();
        // Because of ConfigureAwait(false) above, this code may be on a worker thread, so the
        // bound ranges and the Lanes collection are only touched inside this UI-thread dispatch.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            ApplyCountRange(allFiles.Count);
            Lanes.Clear();
            // The cast truncates the decimal count; it was just clamped, so it is at least 2.
            ApplySplit(allFiles, (int)SubProjectCount!.Value);
        });
    }

    /// <summary>
    /// 应用当前文件数支持的范围。
    /// </summary>
    private void ApplyCountRange(int fileCount)
    {
        SubProjectCountMinimum = LaneCountFloor;
        // The maximum lane count is the file count, but never below 2, so 0 or 1 files give a
        // range of 2..2 and Math.Clamp still gets a valid range.
        SubProjectCountMaximum = fileCount >= LaneCountFloor ? fileCount : LaneCountFloor;
        PagesPerSubProjectMinimum = PagesPerLaneFloor;
        // Integer division caps pages per lane at half the files: 7 files give a maximum of 3, and
        // fewer than 2 files give 1.
        PagesPerSubProjectMaximum = Math.Max(PagesPerLaneFloor, fileCount / 2);
        // The limits are set first and the values clamped afterwards, because the change handlers
        // clamp only against the limits in place when a value is written.
        SubProjectCount = ClampValue(SubProjectCount, SubProjectCountMinimum, SubProjectCountMaximum);
        PagesPerSubProject = ClampValue(PagesPerSubProject, PagesPerSubProjectMinimum, PagesPerSubProjectMaximum);
    }

    /// <summary>
    /// 按列数拆分文件列表。
    /// </summary>
    [RelayCommand]
    private void ApplySplitByCount()
    {
        // Files are gathered from the current lanes, so a re-split discards manual moves but keeps
        // every file. OrderBy is stable, so files with equal PageIndex keep their lane order.
        var files = GetAllFilesInDisplayOrder();
        ApplySplit(files, (int)SubProjectCount!.Value);
    }

    /// <summary>
    /// 按每列页数拆分文件列表。
    /// </summary>
    [RelayCommand]
    private void ApplySplitByPages()
    {
        var files = GetAllFilesInDisplayOrder();
        ApplySplitByPages(files, (int)PagesPerSubProject!.Value);
    }

    /// <summary>
    /// 拖拽移动文件列表。
    /// </summary>
    [RelayCommand]
    private void MoveFilesToLane(ProjectSplitMoveRequest? request)
    {
        var files = request?.Files;
        // A null request, an empty file list or a missing target lane is ignored.
        if (files is null || files.Count <= 0 || request?.TargetLane is null)
        {
            return;
        }
        MoveFilesToLane(files, request.TargetLane);
    }

    /// <summary>
    /// 将文件移动到目标列。
    /// </summary>
    private void MoveFilesToLane(IReadOnlyList<ProjectSplitFileItem> files, ProjectSplitLaneViewModel targetLane)
    {
        // 找到原始列。
        var source = Lanes.FirstOrDefault(item => item.Files.Any(files.Contains));
        // The source is the first lane holding any of the dragged files; dropping onto that same
        // lane does nothing.
        if (source is null || source == targetLane)
        {
            return;
        }
        foreach (var file in files.OrderBy(a => a.PageIndex))
        {
            // Only files found in the source lane are moved; a dragged file sitting in another
            // lane is skipped.
            if (!source.Files.Contains(file))
            {
                continue;
            }
            source.Files.Remove(file);
            // Moved files go to the end of the target lane in PageIndex order; the target lane is
            // not re-sorted.
            targetLane.Files.Add(file);
        }
    }

    /// <summary>
    /// 确认拆分并导出结果。
    /// </summary>
    [RelayCommand]
    private async Task ConfirmSplit(Avalonia.Controls.Window window)
    {
        if (_host is null)
        {
            return;
        }
        // Export is refused when there are no lanes or any lane is empty, because each lane
        // becomes one exported sub-project.
        if (Lanes.Count == 0 || Lanes.Any(a => a.Files.Count == 0))
        {
            _toastService.ShowWarning(UiResources.ExistEmptyOutboundPR);
        }
        else
        {
            var confirm = await MessageBox.ShowAsync(window, $"{UiResources.ConfirmExport}，{UiResources.ExistOutboundProjectCount}{Lanes.Count}{UiResources.Projects}", UiResources.ConfirmationTips, MessageBoxIcon.Question, MessageBoxButton.YesNo);
            if (confirm == MessageBoxResult.Yes)
            {
                // 确认是否能找到导出的相对父级目录。
                var baseDir = await GetBaseDirectoryAsync(window).ConfigureAwait(true);
                // A cancelled folder picker yields null, which ends the command without exporting.
                if (string.IsNullOrWhiteSpace(baseDir))
                {
                    return;
                }
                // The lanes are copied into plain ProjectSplitLane records on the UI thread, so
                // the background task reads no observable collections.
                var lanes = Lanes.Select(a => new ProjectSplitLane
                {
                    Name = a.LaneName,
                    ImageBizIds = a.Files.Select(file => file.ImageBizId).ToList()
                }).ToList();
                var progressWindow = new ProgressBarDialogView();
                progressWindow.Show(window);
                ProjectSplitService.SplitResult? result = null;
                var completed = false;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the host reload, toast
                    // and window.Close below rely on.
                    result = await Task.Run(FuncAsync)
                        .ConfigureAwait(true);
                    // Set only when the task returns without throwing; an exception becomes an
                    // error toast, and the method returns after the finally block.
                    completed = true;
                }
                catch (Exception exception)
                {
                    // 切分过程中出现异常。
                    _toastService.ShowError(exception.Message);
                }
                finally
                {
                    // The progress window is completed whether the split succeeded or threw.
                    progressWindow.Complete();
                }

                if (!completed || result == null)
                {
                    return;
                }
                
                SplitCompleted = true;
                // The host reloads its file list before the success toast, and the chosen parent
                // directory is opened after it.
                await _host.ReloadFileListAsync()
                    .ConfigureAwait(true);
                // The number shown is the count of zip paths the service reports.
                _toastService.ShowSuccess(string.Format(UiResources.SplitResult, result.ZipPaths.Count), TimeSpan.FromSeconds(3));
                _host.OpenDirectory(baseDir);
                window.Close();

                async Task<ProjectSplitService.SplitResult> FuncAsync()
                {
                    // This runs on the thread pool, so each progress update is dispatched to the
                    // UI thread.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        progressWindow.UpdateProgress(0, lanes.Count, UiResources.ExharpenSubProjectSplit);
                    });
                    var splitResult = await _splitService.ExecuteAsync(
                        _projectStorage.Repository,
                        _host.Config.IdStr,
                        baseDir,
                        lanes,
                        MessageBox.PasswordForUnzipping).ConfigureAwait(false);
                    // These steps are posted after ExecuteAsync has returned, moving the bar from
                    // 1 to the lane count; three lanes show 1/3, 2/3 and 3/3.
                    for (var i = 0; i < lanes.Count; i++)
                    {
                        // A for-loop variable is shared by all closures, so this fresh local gives
                        // each queued lambda its own step number instead of the final value of i.
                        var laneNumber = i + 1;
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            progressWindow.UpdateProgress(laneNumber, lanes.Count, $"{UiResources.SplitProjectProgress}:{laneNumber}/{lanes.Count}");
                        });
                    }
                    return splitResult;
                }
            }
        }
    }

    /// <summary>
    /// 取消拆分。
    /// </summary>
    [RelayCommand]
    private void Cancel(Window? window)
    {
        // A window passed from the view is closed directly; without one, the dialog service closes
        // the dialog bound to this view model.
        if (window is not null)
        {
            window.Close();
            return;
        }
        _dialogs.Close<ProjectSplitViewModel>();
    }

    /// <summary>
    /// 打开拆分窗口。
    /// </summary>
    [RelayCommand]
    public async Task OpenSplitDialogAsync(Window? window)
    {
        if (_host == null) return;
        // InitializeAsync repeats this check and throws instead; either way the user sees a toast
        // rather than an unhandled exception.
        if (!_projectStorage.IsPrfProjectOpen)
        {
            _toastService.ShowWarning(UiResources.PleaseOpenPrfProjectFirst, TimeSpan.FromSeconds(3));
        }
        else
        {
            try
            {
                await InitializeAsync().ConfigureAwait(true);
                // InitializeAsync finishes before the dialog is shown, so the lanes are filled
                // when it appears. Failures from either call become an error toast.
                await _dialogs.ShowDialogAsync<ProjectSplitViewModel, bool>(this, true).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                _toastService.ShowError(exception.Message);
            }
        }
    }

    /// <summary>
    /// 获取当前列表中的全部文件，按当前显示顺序返回。
    /// </summary>
    private List<ProjectSplitFileItem> GetAllFilesInDisplayOrder()
    {
        return Lanes.SelectMany(a => a.Files).OrderBy(a => a.PageIndex).ToList();
    }

    /// <summary>
    /// 应用按泳道数拆分。
    /// </summary>
    private void ApplySplit(IReadOnlyList<ProjectSplitFileItem> files, int countOfEachLane)
    {
        // The planner returns one inner list per lane; callers pass the clamped sub-project count
        // as the lane count.
        var result = ProjectSplitPlanner.SplitByLaneCount(files, countOfEachLane);
        ApplySplit(result);
    }

    /// <summary>
    /// 按每个文件夹的页数拆分文件
    /// </summary>
    private void ApplySplitByPages(IReadOnlyList<ProjectSplitFileItem> files, int pagesPerLane)
    {
        // The planner decides how many lanes are needed for the given page size.
        var result = ProjectSplitPlanner.SplitByPagesPerLane(files, pagesPerLane);
        ApplySplit(result);
    }

    /// <summary>
    /// 应用拆分结果。
    /// </summary>
    private void ApplySplit(IReadOnlyList<IReadOnlyList<ProjectSplitFileItem>> result)
    {
        // The whole collection is rebuilt, so lane indexes run from 0 in order. Names are built
        // from the project name loaded by InitializeAsync.
        Lanes.Clear();
        for (var i = 0; i < result.Count; i++)
        {
            var lane = new ProjectSplitLaneViewModel(i,
                ProjectSplitPlanner.GetLaneName(_projectName, i));
            foreach (var file in result[i])
            {
                lane.Files.Add(file);
            }
            Lanes.Add(lane);
        }
    }

    /// <summary>
    /// 选择导出的父级目录。
    /// </summary>
    private static async Task<string?> GetBaseDirectoryAsync(Avalonia.Controls.Window window)
    {
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = UiResources.SelectExportParentDirectory,
            AllowMultiple = false
        });
        // An empty result means the picker was cancelled; otherwise the local path of the single
        // allowed folder is returned.
        return folders.Count == 0 ? null : folders[0].Path.LocalPath;
    }
}
