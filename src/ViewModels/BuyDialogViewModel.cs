/*
 * Declares the buy dialog's bindable state: the visible plan list, the two per-tab caches it is
 * filled from, the status text, the selection, the tab index, the buy button text and the remark.
 * The generated Selected property re-queries BuyNowCommand's CanExecute when it changes. Tab
 * changes trigger loading through the generated partial change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.ViewModels;

/// <summary>
///     购买弹窗 ViewModel。
/// </summary>
public partial class BuyDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Plans has no setter, so views bind to this single instance, which is cleared and refilled in
    /// place.
    /// </summary>
    private readonly ObservableCollection<PlanItem> _plans = [];

    /// <summary>
    ///     绑定到方案列表的集合，供外部绑定使用。
    /// </summary>
    public ObservableCollection<PlanItem> Plans => _plans;

    /// <summary>
    ///     缓存的积分方案列表。
    /// </summary>
    private readonly List<PlanItem> _pointsPlans = [];

    /// <summary>
    ///     缓存的会员方案列表。
    /// </summary>
    private readonly List<PlanItem> _vipPlans = [];

    /// <summary>
    /// 正在加载中的文本。
    /// </summary>
    [ObservableProperty] private string _loadingText = string.Empty;

    /// <summary>
    ///     当前选中的方案。
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyNowCommand))]
    private PlanItem? _selected;

    /// <summary>
    ///     当前选中的标签页索引（0 = 积分, 1 = 会员）。
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;

    /// <summary>
    /// 购买按钮文本。
    /// </summary>
    [ObservableProperty] private string _buyButtonText = LanguageService.Instance["Buy.BuyButton"];

    /// <summary>
    /// 备注信息。
    /// </summary>
    [ObservableProperty] private string _remark;

    [RelayCommand]
    private void Close()
    {
        Singleton<DialogService>.Instance.Close<BuyDialogViewModel>();
    }

    #region 购买逻辑

    /// <summary>
    /// With concurrent execution off, the command does not start again while a previous run is
    /// still awaiting the dialog.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task OpenUserInfo()
    {
        var vm = new UserInfoDialogViewModel { UserName = ConfigService.Instance.Config.UserName };
        await Singleton<DialogService>.Instance.ShowDialogAsync<UserInfoDialogViewModel, bool>(vm);
    }

    #endregion
}
