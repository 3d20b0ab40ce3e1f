/*
 * Loads promotion plans from the server, turns each into a PlanItem for display, and drives the
 * dialog's list, selection and buy button. Initialize and tab changes fetch into a per-tab cache
 * list (points or VIP). BuildPlanList then copies the active tab's cache into Plans and selects
 * the first item, and UpdateBuyButtonText renders the selected price. Each loader calls the server
 * only while its cache is empty, so switching back to a tab reuses earlier results. LoadingText is
 * a shared status line that each step overwrites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.ViewModels;

public partial class BuyDialogViewModel
{
    /// <summary>
    /// 初始化：加载积分方案
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Initialize()
    {
        // Plans is emptied before the token check, so a logged-out dialog shows no stale plans.
        LoadingText = LanguageService.Instance["Buy.Loading"];
        Plans.Clear();

        var token = ConfigService.Instance.Config.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            LoadingText = LanguageService.Instance["Buy.NoLogin"];
            return;
        }

        // A null user config leaves the PointRate argument null, which string.Format renders as
        // empty text.
        var userConfig = await ConfigService.Instance.GetUserConfigAsync();
        Remark = string.Format(LanguageService.Instance["Buy.Format.Remark"], userConfig?.PointRate);

        // Initialize loads the points tab, which matches the default SelectedTabIndex of 0.
        await LoadPointsPromotionsAsync(token);

        BuildPlanList();
        UpdateBuyButtonText();
    }

    partial void OnSelectedChanged(PlanItem? value)
    {
        UpdateBuyButtonText();
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // The load is started without awaiting, so the property setter returns at once and the
        // list updates when the fetch completes.
        _ = LoadTabAsync(value);
    }

    /// <summary>
    /// 切换标签页时加载对应方案
    /// </summary>
    private async Task LoadTabAsync(int tabIndex)
    {
        var token = ConfigService.Instance.Config.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            LoadingText = LanguageService.Instance["Buy.NoLogin"];
            return;
        }

        // Index 0 means points; any other index loads VIP plans.
        if (tabIndex == 0)
            await LoadPointsPromotionsAsync(token);
        else
            await LoadVipPromotionsAsync(token);

        BuildPlanList();
        UpdateBuyButtonText();
    }

    private async Task LoadPointsPromotionsAsync(string token)
    {
        // The server is queried only while the cache is empty. A failed fetch adds nothing, so the
        // next call tries again.
        if (_pointsPlans.Count <= 0)
        {
            var pointsResult = await Singleton<PromotionsService>.Instance.GetPointsPromotionsAsync(token);
            if (pointsResult == null)
            {
                LoadingText = LanguageService.Instance["Common.Response.Failed"];
                return;
            }

            if (!pointsResult.IsSuccess())
            {
                LoadingText = pointsResult.Msg ?? LanguageService.Instance["Common.Response.Unknown"];
                return;
            }

            var pointsData = pointsResult.Data;
            if (pointsData == null)
            {
                LoadingText = LanguageService.Instance["Common.Response.NoData"];
                return;
            }

            // 缓存服务端返回的积分方案（按常见优先级排序）
            foreach (var p in (pointsData.Rule ?? []).OrderByDescending(x => x.Highlight ?? false)
                         .ThenByDescending(x => x.Fr ?? false)
                         .ThenByDescending(x => !string.IsNullOrEmpty(x.PromoSlogan))
                         .ThenBy(x => x.Sort ?? int.MaxValue)
                         .ThenBy(x => x.Amount))
            {
                // The shown point count is half of DestPoints, so DestPoints 2360 yields "1180
                // 积分". The same halving applies to the DestPoints and OriginPoints passed to
                // PlanItem below.
                var destPoints = $"{p.DestPoints.GetValueOrDefault() / 2} 积分";
                var amount = FormatMoney(p.Amount);
                string? bonus = null;
                string? expire = null;

                // Zero or negative origin points are set to null on the server object itself, so
                // PlanItem.OriginPoints is null for them. A null value compares false here and
                // stays null.
                if (p.OriginPoints < 1) p.OriginPoints = null;
                if (p.Bonus is > 0) bonus = $"赠送积分 {p.Bonus}";
                if (p.Expire is > 0) expire = $"到期时间 {p.Expire} 日";
                DateTime? userExpireDt = null;
                string? userExpire = null;
                if (p.UserExpire != null)
                {
                    userExpireDt = p.UserExpire.Value;
                    userExpire = $"会员到期时间 {p.UserExpire.Value:yy.M.d H:mm:ss}";
                }

                // Highlight takes precedence over Fr: a plan with both gets "PROMOTE", and one
                // with neither gets no badge.
                string? badge = (p.Highlight ?? false ? "PROMOTE" : null) ?? (p.Fr == true ? "HOME" : null);
                // hasDiscount is true when either field is positive. When both are positive, only
                // the percentage text is built, but SavedAmount still carries DiscountAmount. For
                // example, Discount 8.5 with DiscountAmount 5 gives "8.50 折", no amount text, and
                // SavedAmount 5.
                var hasDiscount = p.DiscountAmount > 0 || p.Discount > 0;
                decimal? discountAmount = p.DiscountAmount > 0 ? p.DiscountAmount : null;
                string? discount = null;
                string? discountAmount1 = null;
                if (p.Discount > 0) discount = $"{p.Discount.Value:0.00} 折";
                else if (p.DiscountAmount > 0)
                    discountAmount1 = $"【立 省{p.DiscountAmount.Value:0.00}元】";
                var item = new PlanItem(destPoints, amount, badge, p.Code, p.Amount, p.DestPoints / 2,
                    p.OriginPoints / 2, LanguageService.Instance["BuyPoint.Title"], hasDiscount, discountAmount, bonus, expire, userExpire, userExpireDt,
                    discount, discountAmount1, p.PromoSlogan);

                // Items are appended in sorted order: highlighted first, then Fr, then those with
                // a slogan, then ascending Sort with missing Sort last, then ascending Amount.
                // BuildPlanList keeps this order.
                _pointsPlans.Add(item);
            }
        }
    }

    private async Task LoadVipPromotionsAsync(string token)
    {
        if (_vipPlans.Count <= 0)
        {
            var vipResult = await Singleton<PromotionsService>.Instance.GetVipPromotionsAsync(token);
            if (vipResult == null)
            {
                LoadingText = LanguageService.Instance["Common.Response.Failed"];
                return;
            }

            if (!vipResult.IsSuccess())
            {
                LoadingText = vipResult.Msg ?? LanguageService.Instance["Common.Response.Unknown"];
                return;
            }

            var vipData = vipResult.Data;
            if (vipData == null)
            {
                LoadingText = LanguageService.Instance["Common.Response.NoData"];
            }
        }
    }

    /// <summary>
    /// 构建方案列表
    /// </summary>
    private void BuildPlanList()
    {
        Plans.Clear();
        // The source follows SelectedTabIndex rather than a parameter, so it always matches the
        // tab on screen.
        var source = SelectedTabIndex == 0 ? _pointsPlans : _vipPlans;
        foreach (var p in source)
        {
            Plans.Add(p);
        }

        // An empty cache, including one left empty by a failed fetch, ends here with the no-data
        // text and does not touch Selected.
        if (Plans.Count == 0)
        {
            LoadingText = LanguageService.Instance["Common.Response.NoData"];
            return;
        }

        // For 3 plans this reads the Found text, then "3", then the suffix text.
        LoadingText = $"{LanguageService.Instance["Common.Response.Found"]}{Plans.Count}{LanguageService.Instance["Common.Response.Found.Suffix"]}";

        // 默认选中第一项
        Selected = Plans.FirstOrDefault();
    }

    #region 购买逻辑

    /// <summary>
    /// 将服务器返回的时间类型码转换为中文描述。
    /// </summary>
    private static string GetPeriodText(DateTypeEnum type)
    {
        // Any enum value outside the five listed maps to the unknown-period text.
        return type switch
        {
            DateTypeEnum.Month => LanguageService.Instance["Buy.Period.Month"],
            DateTypeEnum.Year => LanguageService.Instance["Buy.Period.Year"],
            DateTypeEnum.Day => LanguageService.Instance["Buy.Period.Day"],
            DateTypeEnum.Hour => LanguageService.Instance["Buy.Period.Hour"],
            DateTypeEnum.Minute => LanguageService.Instance["Buy.Period.Minute"],
            _ => LanguageService.Instance["Buy.Period.Unknown"]
        };
    }

    /// <summary>
    /// 将原始金额转换为带货币符号的字符串
    /// </summary>
    private static string FormatMoney(decimal amount)
    {
        // InvariantCulture keeps a dot as the decimal separator in every system locale, so 25
        // becomes the currency symbol followed by "25.00".
        return string.Create(CultureInfo.InvariantCulture, $"{LanguageService.Instance["Buy.CurrencySymbol"]}{amount:0.00}");
    }

    /// <summary>
    /// 更新购买按钮上的文字，显示当前选中方案的金额（含货币符号）。
    /// </summary>
    private void UpdateBuyButtonText()
    {
        // 当没有选中方案时，显示默认文本
        if (Selected == null)
        {
            BuyButtonText = LanguageService.Instance["Buy.BuyButton"];
            return;
        }

        // 基础部分：现价显示，使用 InvariantCulture 保持一致性格式
        var baseText = string.Create(CultureInfo.InvariantCulture,
            $"{LanguageService.Instance["Buy.CurrencySymbol"]}{Selected.Amount:0.00}{LanguageService.Instance["Buy.BuyButton.Suffix"]}");

        // 如果存在节省金额（例如原价与折扣后的差额），在按钮中附加显示
        if (Selected.SavedAmount is > 0)
        {
            var saved = string.Create(CultureInfo.InvariantCulture,
                $"{LanguageService.Instance["Buy.CurrencySymbol"]}{Selected.SavedAmount.Value:0.00}");
            // With Amount 25 and SavedAmount 5, the button reads symbol, "25.00" and suffix, then
            // the saved label, then symbol, "5.00" and the saved suffix. A null or zero
            // SavedAmount leaves only the price part.
            BuyButtonText = baseText + $" {LanguageService.Instance["Buy.BuyButton.Saved"]} " + saved + LanguageService.Instance["Buy.BuyButton.SavedSuffix"];
        }
        else
        {
            BuyButtonText = baseText;
        }
    }

    /// <summary>
    /// 打开付款页面。
    /// 使用 CanBuy 控制按钮可用性。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBuy))]
    private async Task BuyNow()
    {
        // CanBuy normally keeps the command disabled while nothing is selected. This check covers
        // direct execution and shows an info box instead.
        if (Selected == null)
        {
            await MessageBox.ShowInfoAsync(LanguageService.Instance["Buy.MissingPlan"],
                "信息",
                MessageBoxButton.OK);
            return;
        }

        // 弹出支付页并传入选中的方案信息
        var paymentVm = new PaymentDialogViewModel(Selected);
        // The dialog's bool result is awaited but not read.
        await Singleton<DialogService>.Instance.ShowDialogAsync<PaymentDialogViewModel, bool>(paymentVm);
    }

    /// <summary>
    /// 判断购买按钮是否可用：是否已选中方案。
    /// </summary>
    private bool CanBuy()
    {
        // This is re-evaluated whenever Selected changes, through the NotifyCanExecuteChangedFor
        // attribute on its field.
        return Selected != null;
    }

    #endregion
}
