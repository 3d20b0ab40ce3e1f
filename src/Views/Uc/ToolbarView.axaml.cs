#pragma warning disable CS8632

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Features.BackgroundTasks;
using Peltebex.ProofMate.Features.Shell;
using System.Windows.Input;

namespace Peltebex.ProofMate.Views.Uc;

public partial class ToolbarView : UserControl
{
    #region Avalonia 绑定属性

    /// <summary>
    /// 主题模式（Light/Dark/Auto）
    /// </summary>
    public static readonly StyledProperty<ThemeModeEnum> ThemeModeProperty =
        AvaloniaProperty.Register<ToolbarView, ThemeModeEnum>(nameof(ThemeMode), defaultValue: ThemeModeEnum.Auto);

    /// <summary>
    /// Starts as Auto until a value or binding replaces it, so the toolbar shows the automatic
    /// theme choice by default.
    /// </summary>
    public ThemeModeEnum ThemeMode
    {
        get => GetValue(ThemeModeProperty);
        set => SetValue(ThemeModeProperty, value);
    }

    /// <summary>
    /// 实际段落数
    /// </summary>
    public static readonly StyledProperty<int> ActualParagraphCountProperty =
        AvaloniaProperty.Register<ToolbarView, int>(nameof(ActualParagraphCount));

    /// <summary>
    /// Defaults to 0 and is stored and returned unchanged. Nothing in this class derives it from
    /// ParagraphCount or the other way round.
    /// </summary>
    public int ActualParagraphCount
    {
        get => GetValue(ActualParagraphCountProperty);
        set => SetValue(ActualParagraphCountProperty, value);
    }

    /// <summary>
    /// 段落数
    /// </summary>
    public static readonly StyledProperty<int> ParagraphCountProperty =
        AvaloniaProperty.Register<ToolbarView, int>(nameof(ParagraphCount));

    /// <summary>
    /// Defaults to 0 and is a separate value from ActualParagraphCount, so each must be set on its
    /// own.
    /// </summary>
    public int ParagraphCount
    {
        get => GetValue(ParagraphCountProperty);
        set => SetValue(ParagraphCountProperty, value);
    }

    /// <summary>
    /// 字符数
    /// </summary>
    public static readonly StyledProperty<int> CharCountProperty =
        AvaloniaProperty.Register<ToolbarView, int>(nameof(CharCount));

    /// <summary>
    /// Defaults to 0. This class does no counting, so the value is whatever the binding or caller
    /// supplies.
    /// </summary>
    public int CharCount
    {
        get => GetValue(CharCountProperty);
        set => SetValue(CharCountProperty, value);
    }

    /// <summary>
    /// 预估处理时间（秒）
    /// </summary>
    public static readonly StyledProperty<decimal> EstimatedProcessingTimeProperty =
        AvaloniaProperty.Register<ToolbarView, decimal>(nameof(EstimatedProcessingTime));

    /// <summary>
    /// Stored as a decimal number of seconds and defaults to 0. Any rounding or formatting for
    /// display happens wherever the value is shown, not here.
    /// </summary>
    public decimal EstimatedProcessingTime
    {
        get => GetValue(EstimatedProcessingTimeProperty);
        set => SetValue(EstimatedProcessingTimeProperty, value);
    }

    /// <summary>
    /// 是否有未保存的修改
    /// </summary>
    public static readonly StyledProperty<bool> IsModifiedProperty =
        AvaloniaProperty.Register<ToolbarView, bool>(nameof(IsModified));

    /// <summary>
    /// Defaults to false, so a fresh toolbar reports no unsaved changes until the bound source says
    /// otherwise.
    /// </summary>
    public bool IsModified
    {
        get => GetValue(IsModifiedProperty);
        set => SetValue(IsModifiedProperty, value);
    }

    /// <summary>
    /// 是否显示空格
    /// </summary>
    public static readonly StyledProperty<bool> ShowSpaceProperty =
        AvaloniaProperty.Register<ToolbarView, bool>(nameof(ShowSpace), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Registered with TwoWay as its default binding mode, so a toggle in the toolbar writes the
    /// new value back to the bound source without the binding having to ask for TwoWay.
    /// </summary>
    public bool ShowSpace
    {
        get => GetValue(ShowSpaceProperty);
        set => SetValue(ShowSpaceProperty, value);
    }

    /// <summary>
    /// 是否启用辅助校对
    /// </summary>
    public static readonly StyledProperty<bool> EnableProofAssistProperty =
        AvaloniaProperty.Register<ToolbarView, bool>(nameof(EnableProofAssist), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Also TwoWay by default like ShowSpace. Switching assisted proofing on the toolbar therefore
    /// updates the source as well as the control.
    /// </summary>
    public bool EnableProofAssist
    {
        get => GetValue(EnableProofAssistProperty);
        set => SetValue(EnableProofAssistProperty, value);
    }

    /// <summary>
    /// 状态文本
    /// </summary>
    public static readonly StyledProperty<string?> StatusTextProperty =
        AvaloniaProperty.Register<ToolbarView, string?>(nameof(StatusText));

    /// <summary>
    /// Defaults to null, so a toolbar with no binding has no status text.
    /// </summary>
    public string? StatusText
    {
        get => GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    /// <summary>
    /// 上次编辑时间
    /// </summary>
    public static readonly StyledProperty<DateTime?> LastEditTimeProperty =
        AvaloniaProperty.Register<ToolbarView, DateTime?>(nameof(LastEditTime));

    /// <summary>
    /// Null means no edit time is known. It stays null until a value is supplied.
    /// </summary>
    public DateTime? LastEditTime
    {
        get => GetValue(LastEditTimeProperty);
        set => SetValue(LastEditTimeProperty, value);
    }

    #endregion

    #region Avalonia 命令属性

    /// <summary>
    /// 段落初始化命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> ShowParagraphInitDialogCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(ShowParagraphInitDialogCommand));

    /// <summary>
    /// Each command slot defaults to null. The code-behind never calls Execute on any of them; they
    /// only carry the commands handed in from outside to the controls that use them.
    /// </summary>
    public ICommand? ShowParagraphInitDialogCommand
    {
        get => GetValue(ShowParagraphInitDialogCommandProperty);
        set => SetValue(ShowParagraphInitDialogCommandProperty, value);
    }

    /// <summary>
    /// OCR命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> OcrCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(OcrCommand));

    public ICommand? OcrCommand
    {
        get => GetValue(OcrCommandProperty);
        set => SetValue(OcrCommandProperty, value);
    }

    /// <summary>
    /// 切换搜索替换命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> ToggleSearchReplaceCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(ToggleSearchReplaceCommand));

    public ICommand? ToggleSearchReplaceCommand
    {
        get => GetValue(ToggleSearchReplaceCommandProperty);
        set => SetValue(ToggleSearchReplaceCommandProperty, value);
    }

    /// <summary>
    /// 显示/关闭文件列表命令（文件列表关闭后仍可从工具栏打开）
    /// </summary>
    public static readonly StyledProperty<ICommand?> SetPanelStatusCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(SetPanelStatusCommand));

    /// <summary>
    /// Holds one command for both showing and closing the file list. This lets the toolbar reopen
    /// the list after it has been closed.
    /// </summary>
    public ICommand? SetPanelStatusCommand
    {
        get => GetValue(SetPanelStatusCommandProperty);
        set => SetValue(SetPanelStatusCommandProperty, value);
    }

    /// <summary>
    /// 前一页命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> PreviousPageCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(PreviousPageCommand));

    public ICommand? PreviousPageCommand
    {
        get => GetValue(PreviousPageCommandProperty);
        set => SetValue(PreviousPageCommandProperty, value);
    }

    /// <summary>
    /// 后一页命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> NextPageCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(NextPageCommand));

    public ICommand? NextPageCommand
    {
        get => GetValue(NextPageCommandProperty);
        set => SetValue(NextPageCommandProperty, value);
    }

    /// <summary>
    /// 保存命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> SaveCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(SaveCommand));

    public ICommand? SaveCommand
    {
        get => GetValue(SaveCommandProperty);
        set => SetValue(SaveCommandProperty, value);
    }

    /// <summary>
    /// 保存并转到下一个命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> SaveAndNextCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(SaveAndNextCommand));

    public ICommand? SaveAndNextCommand
    {
        get => GetValue(SaveAndNextCommandProperty);
        set => SetValue(SaveAndNextCommandProperty, value);
    }

    /// <summary>
    /// 切换辅助校对命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> EnableProofAssistCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(EnableProofAssistCommand));

    public ICommand? EnableProofAssistCommand
    {
        get => GetValue(EnableProofAssistCommandProperty);
        set => SetValue(EnableProofAssistCommandProperty, value);
    }

    #endregion

    #region Avalonia 任务属性

    /// <summary>
    /// 是否有活动任务
    /// </summary>
    public static readonly StyledProperty<bool> HasActiveTasksProperty =
        AvaloniaProperty.Register<ToolbarView, bool>(nameof(HasActiveTasks));

    /// <summary>
    /// Besides any binding, this is written by the constructor's handlers whenever the Toolbar view
    /// model reports a change to HasActiveTasks.
    /// </summary>
    public bool HasActiveTasks
    {
        get => GetValue(HasActiveTasksProperty);
        set => SetValue(HasActiveTasksProperty, value);
    }

    /// <summary>
    /// 是否有正在执行的任务
    /// </summary>
    public static readonly StyledProperty<bool> HasRunningTasksProperty =
        AvaloniaProperty.Register<ToolbarView, bool>(nameof(HasRunningTasks));

    /// <summary>
    /// Kept apart from HasActiveTasks and updated from its own property-change notification, so the
    /// two flags can differ.
    /// </summary>
    public bool HasRunningTasks
    {
        get => GetValue(HasRunningTasksProperty);
        set => SetValue(HasRunningTasksProperty, value);
    }

    /// <summary>
    /// 当前正在执行的任务
    /// </summary>
    public static readonly StyledProperty<BackgroundTaskInfo?> RunningTaskProperty =
        AvaloniaProperty.Register<ToolbarView, BackgroundTaskInfo?>(nameof(RunningTask));

    /// <summary>
    /// Null when the source reports no running task. Like the two flags, it is copied from the
    /// Toolbar view model and not worked out here.
    /// </summary>
    public BackgroundTaskInfo? RunningTask
    {
        get => GetValue(RunningTaskProperty);
        set => SetValue(RunningTaskProperty, value);
    }

    /// <summary>
    /// 切换主题命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> SwitchThemeCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(SwitchThemeCommand));

    public ICommand? SwitchThemeCommand
    {
        get => GetValue(SwitchThemeCommandProperty);
        set => SetValue(SwitchThemeCommandProperty, value);
    }

    /// <summary>
    /// 切换全屏命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> ToggleFullScreenCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(ToggleFullScreenCommand));

    public ICommand? ToggleFullScreenCommand
    {
        get => GetValue(ToggleFullScreenCommandProperty);
        set => SetValue(ToggleFullScreenCommandProperty, value);
    }

    /// <summary>
    /// 显示任务详情命令
    /// </summary>
    public static readonly StyledProperty<ICommand?> ShowTaskDetailCommandProperty =
        AvaloniaProperty.Register<ToolbarView, ICommand?>(nameof(ShowTaskDetailCommand));

    public ICommand? ShowTaskDetailCommand
    {
        get => GetValue(ShowTaskDetailCommandProperty);
        set => SetValue(ShowTaskDetailCommandProperty, value);
    }

    #endregion

    /// <summary>
    /// The DataContext is set only after construction, so task state cannot be read here directly.
    /// The constructor registers a handler that does the copying once a context arrives.
    /// </summary>
    public ToolbarView()
    {
        // Loads the control's layout before any handler is attached, so later property updates
        // reach controls that already exist.
        InitializeComponent();

        // The manager is a process-wide singleton, so every toolbar instance reads and follows the
        // same task state rather than holding its own.
        // 任务状态来自主窗口视图模型的 ToolbarViewModel（DataContext 在构造之后才设置）
        DataContextChanged += (_, _) =>
        {
        // The property pattern matches only a MainWindowViewModel, and its Toolbar is captured as
        // taskManager. For any other DataContext, including null, the handler returns and the
        // three task properties keep their last values.
        if (DataContext is not MainWindowViewModel { Toolbar: var taskManager }) return;
        // Copies the current values once at attach time. Without this step the toolbar would show
        // defaults (false, false, null) until the first change event arrived.
        HasActiveTasks = taskManager.HasActiveTasks;
        HasRunningTasks = taskManager.HasRunningTasks;
        RunningTask = taskManager.RunningTask;

        // 监听任务状态变化
        taskManager.PropertyChanged += (_, e) =>
        {
            // Each branch refreshes only the property named in the event. A notification for any
            // other property name is ignored.
            if (e.PropertyName == nameof(ToolbarViewModel.HasActiveTasks))
            {
                // Post queues the update on the UI thread and returns at once, so an event raised
                // on a background thread does not touch the control directly. The value is read
                // when the queued action runs, so it is the latest value at that moment.
                Dispatcher.UIThread.Post(() =>
                {
                    HasActiveTasks = taskManager.HasActiveTasks;
                });
            }
            else if (e.PropertyName == nameof(ToolbarViewModel.HasRunningTasks))
            {
                // Same pattern as above for the running flag. Each flag has its own posted action,
                // so their updates land in the order the events were raised.
                Dispatcher.UIThread.Post(() =>
                {
                    HasRunningTasks = taskManager.HasRunningTasks;
                });
            }
            else if (e.PropertyName == nameof(ToolbarViewModel.RunningTask))
            {
                // RunningTask is re-read inside the posted action. If two changes arrive quickly,
                // both queued actions assign whatever the source holds when they run.
                Dispatcher.UIThread.Post(() =>
                {
                    RunningTask = taskManager.RunningTask;
                });
            }
        };
        };
    }
}
