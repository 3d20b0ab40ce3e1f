/*
 * Runs a plan-purchase dialog. It fetches point promotion rules once with the stored login token,
 * turns each rule into a PlanItem holding fixed display texts, and shows the items for the
 * selected tab in Plans. InitializeAsync must run first: it sets the status text, reads the user
 * config to build the remark, fills the cached regular list and then Plans. Later tab changes
 * rebuild Plans from the caches. Selecting an item rewrites the buy button text and enables
 * BuyNowCommand, which opens a payment dialog for that item. Each PlanItem that has a user expiry
 * shows a countdown, either an animated day count or a text updated every second on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Account;

public partial class BuyDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Holds one plan's display data, set once in the constructor, plus four countdown strings that
    /// raise change notifications. The constructor works out the countdown straight away, so an
    /// item with UserExpire starts animating or ticking as soon as it is created.
    /// </summary>
    public class PlanItem : ObservableObject
    {
        private readonly string _title;
        private readonly string _priceText;
        private readonly string _badge;
        private readonly string _code;
        private readonly decimal _amount;
        private readonly int? _destPoints;
        private readonly int? _originPoints;
        private readonly string _category;
        private readonly bool _hasDiscount;
        private readonly decimal? _savedAmount;
        private readonly string? _bonusText;
        private readonly string? _expireText;
        private readonly string? _userExpireText;
        private readonly DateTime? _userExpire;
        private readonly string? _discountText;
        private readonly string? _discountAmountText;
        private readonly string? _promoSlogan;
        /// <summary>
        /// The countdown is stored as three parts and as their joined text, so a view can style the
        /// number on its own. Only UpdateCountdownSpans sets them, which keeps the four in step.
        /// </summary>
        private string? _countdownText;
        private string? _countdownPrefix;
        private string? _countdownNumber;
        private string? _countdownSuffix;

        public string Title => _title;
        public string PriceText => _priceText;
        public string Badge => _badge;
        public string Code => _code;
        public decimal Amount => _amount;
        public int? DestPoints => _destPoints;
        public int? OriginPoints => _originPoints;
        public string Category => _category;
        public bool HasDiscount => _hasDiscount;
        public decimal? SavedAmount => _savedAmount;
        public string? BonusText => _bonusText;
        public string? ExpireText => _expireText;
        public string? UserExpireText => _userExpireText;
        public DateTime? UserExpire => _userExpire;
        public string? DiscountText => _discountText;
        public string? DiscountAmountText => _discountAmountText;
        public string? PromoSlogan => _promoSlogan;
        public string? CountdownText
        {
            get => _countdownText;
            set => SetProperty(ref _countdownText, value);
        }

        public string? CountdownPrefix
        {
            get => _countdownPrefix;
            set => SetProperty(ref _countdownPrefix, value);
        }

        public string? CountdownNumber
        {
            get => _countdownNumber;
            set => SetProperty(ref _countdownNumber, value);
        }

        public string? CountdownSuffix
        {
            get => _countdownSuffix;
            set => SetProperty(ref _countdownSuffix, value);
        }
        /// <summary>
        /// Sets the parts first and the joined text last, so a prefix "a", number "3" and suffix
        /// "b" give "a3b". Each setter raises its own change notification.
        /// </summary>
        private void UpdateCountdownSpans(string prefix, string number, string suffix)
        {
            CountdownPrefix = prefix;
            CountdownNumber = number;
            CountdownSuffix = suffix;
            CountdownText = prefix + number + suffix;
        }
        /// <summary>
        /// Created only when less than one day remains. DispatcherTimer raises Tick on the UI
        /// thread, so the tick handler can set bound properties directly.
        /// </summary>
        private DispatcherTimer? _timer;

        public PlanItem(string title, string priceText, string badge, string code, decimal amount, int? destPoints, int? originPoints, string category, bool hasDiscount, decimal? savedAmount, string? bonusText, string? expireText, string? userExpireText, DateTime? userExpire, string? discountText, string? discountAmountText, string? promoSlogan)
        {
            _title = title;
            _priceText = priceText;
            _badge = badge;
            _code = code;
            _amount = amount;
            _destPoints = destPoints;
            _originPoints = originPoints;
            _category = category;
            _hasDiscount = hasDiscount;
            _savedAmount = savedAmount;
            _bonusText = bonusText;
            _expireText = expireText;
            _userExpireText = userExpireText;
            _userExpire = userExpire;
            _discountText = discountText;
            _discountAmountText = discountAmountText;
            _promoSlogan = promoSlogan;
            // 计算距离打折倒计时时间
            UpdateCountdown();
        }

        /// <summary>
        /// True for any user expiry, including one already past, in which case the number part
        /// shows the expired text.
        /// </summary>
        public bool HasCountdown => UserExpire.HasValue;

        /// <summary>
        /// Chooses one of three displays from the time left until UserExpire on the local clock.
        /// Zero or less shows the expired text with an empty prefix and suffix, under one day
        /// starts the per-second timer, and anything longer animates the whole day count.
        /// </summary>
        private void UpdateCountdown()
        {
            if (!UserExpire.HasValue)
                return;

            var now = DateTime.Now;
            var remaining = UserExpire.Value - now;

            if (remaining.TotalSeconds <= 0)
            {
                UpdateCountdownSpans(string.Empty, R.Buy_Plan_Expired, string.Empty);
                return;
            }

            if (remaining.TotalDays < 1)
            {
                StartCountdownTimer(remaining);
                return;
            }

            // With 3.7 days left this floors to 3, so the animation shows 13, 12 and so on down to
            // 3, pausing 55 ms after each of the 11 values. It is not awaited, so the constructor
            // returns before the animation ends.
            var days = (int)Math.Floor(remaining.TotalDays);
            _ = StartCountdownAnimation(days + 10, days, 55);
        }

        /// <summary>
        /// If from is below to, it jumps straight to the final value. Otherwise it shows every
        /// value from from down to to inclusive. Each update goes through Dispatcher.UIThread so
        /// the property changes reach the UI thread on whatever thread the loop resumes.
        /// </summary>
        private async Task StartCountdownAnimation(int from, int to, int delayMs)
        {
            if (from < to)
            {
                UpdateCountdownSpans(Format.Buy_PlanItem_DaysLeftPrefix, to.ToString(System.Globalization.CultureInfo.InvariantCulture), Format.Common_Day);
                return;
            }

            for (var i = from; i >= to; i--)
            {
                // A for loop shares one variable across iterations, so copying i gives the lambda
                // the value of this step.
                var capturedDay = i;
                await Dispatcher.UIThread.InvokeAsync(() => UpdateCountdownSpans(Format.Buy_PlanItem_DaysLeftPrefix, capturedDay.ToString(System.Globalization.CultureInfo.InvariantCulture), Format.Common_Day));
                await Task.Delay(delayMs);
            }
        }

        private void StartCountdownTimer(TimeSpan remaining)
        {
            // The first value is shown before the timer starts, so the text is not blank during
            // the first second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnCountdownTick;
            UpdateCountdownSpans(Format.Buy_PlanItem_CountdownPrefix, FormatCountdownTime(remaining), Format.Buy_PlanItem_CountdownSuffix);
            _timer.Start();
        }

        /// <summary>
        /// Hours come from TotalHours rather than Hours, so they do not wrap at 24. A span of 27 h
        /// 3 min 9 s gives the parts 27, 3 and 9, each formatted with Format.Number_D2 and joined
        /// with colons. A negative span returns the expired text.
        /// </summary>
        private static string FormatCountdownTime(TimeSpan time)
        {
            if (time.TotalSeconds < 0)
                return R.Buy_Plan_Expired;

            var hours = ((int)time.TotalHours).ToString(Format.Number_D2, System.Globalization.CultureInfo.InvariantCulture);
            var minutes = time.Minutes.ToString(Format.Number_D2, System.Globalization.CultureInfo.InvariantCulture);
            var seconds = time.Seconds.ToString(Format.Number_D2, System.Globalization.CultureInfo.InvariantCulture);
            return $"{hours}:{minutes}:{seconds}";
        }

        /// <summary>
        /// Recomputes the time left from the clock on every tick instead of subtracting a second,
        /// so late ticks do not add up to drift. Once no expiry exists or the time reaches zero, it
        /// shows the expired text and stops the timer so it stops firing.
        /// </summary>
        private void OnCountdownTick(object? sender, EventArgs e)
        {
            if (!UserExpire.HasValue)
            {
                UpdateCountdownSpans(Format.Buy_PlanItem_CountdownPrefix, R.Buy_Plan_Expired, Format.Buy_PlanItem_CountdownSuffix);
                _timer!.Stop();
                return;
            }

            var remaining = UserExpire.Value - DateTime.Now;
            if (remaining.TotalSeconds <= 0)
            {
                UpdateCountdownSpans(Format.Buy_PlanItem_CountdownPrefix, R.Buy_Plan_Expired, Format.Buy_PlanItem_CountdownSuffix);
                _timer!.Stop();
                return;
            }

            UpdateCountdownSpans(Format.Buy_PlanItem_CountdownPrefix, FormatCountdownTime(remaining), Format.Buy_PlanItem_CountdownSuffix);
        }


    }

    /// <summary>
    /// Status line showing loading progress, the login prompt, an error message or the plan count.
    /// </summary>
    [ObservableProperty]
    private string _loadingText = string.Empty;

    public ObservableCollection<PlanItem> Plans { get; } = new();

    /// <summary>
    /// NotifyCanExecuteChangedFor makes BuyNowCommand check CanBuy again on every selection change,
    /// so the command's enabled state follows the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyNowCommand))]
    private PlanItem? _selected = null;

    /// <summary>
    /// Tab 0 lists _regularPlans and every other index lists _candidatePlans. A change triggers
    /// OnSelectedTabIndexChanged.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex = 0;

    [ObservableProperty]
    private string _buyButtonText = Format.Buy_TopUpNow;

    [ObservableProperty]
    private string _remark = string.Empty;

    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;
    private readonly IServiceProvider _serviceProvider;
    private readonly PromotionsService _promotionsService;
    /// <summary>
    /// Cache of items built from the server rules. LoadPlansAsync fetches only while it is empty,
    /// so it is filled at most once per view model.
    /// </summary>
    private readonly List<PlanItem> _regularPlans = new();
    /// <summary>
    /// Source of Plans for every tab other than 0.
    /// </summary>
    private readonly List<PlanItem> _candidatePlans = new();

    public BuyDialogViewModel(IConfigService configService, IDialogService dialogs, IServiceProvider serviceProvider, PromotionsService promotions)
    {
        _configService = configService;
        _dialogs = dialogs;
        _serviceProvider = serviceProvider;
        _promotionsService = promotions;
    }

    partial void OnSelectedChanged(PlanItem? value)
    {
        UpdateBuyButton();
    }

    /// <summary>
    /// The refresh is not awaited, so the property setter returns at once while loading goes on.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        _ = RefreshPlansAsync(value);
    }

    [RelayCommand]
    private void Close()
    {
        _dialogs.Close<BuyDialogViewModel>();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task OpenUserInfoAsync()
    {
        var vm = _serviceProvider.GetRequiredService<UserInfoDialogViewModel>();
        vm.UserName = _configService.Config.UserName;
        await _dialogs.ShowDialogAsync<UserInfoDialogViewModel, bool>(vm, false);
    }

    /// <summary>
    /// AllowConcurrentExecutions = false stops a second run from starting while one is still
    /// awaiting. Without a token it shows the login prompt and leaves Plans empty. A null user
    /// config leaves the rate part of the remark empty, because interpolating null yields nothing.
    /// Plans are loaded before the list is built, and the list is built before the button is
    /// updated, because each step reads what the previous one set.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task InitializeAsync()
    {
        LoadingText = R.Buy_LoadingPlans;
        Plans.Clear();

        var token = _configService.Config.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            LoadingText = R.Buy_PleaseLogin;
            return;
        }

        var cfg = await _configService.GetUserConfigAsync();
        Remark = $"{R.Buy_TopUpRemark_1}{cfg?.PointRate}{Format.Buy_TopUpRemark_2}";
        await LoadPlansAsync(token);
        BuildPlanList();
        UpdateBuyButton();

    }

    /// <summary>
    /// Only tab 0 calls LoadPlansAsync, and that call reuses the cache once it is filled. For other
    /// tabs only the list and button are rebuilt.
    /// </summary>
    private async Task RefreshPlansAsync(int tabIndex)
    {
        var token = _configService.Config.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            LoadingText = R.Buy_PleaseLogin;
            return;
        }

        if (tabIndex == 0)
        {
            await LoadPlansAsync(token);
        }

        BuildPlanList();
        UpdateBuyButton();
    }

    /// <summary>
    /// “构建计划列表”
    /// </summary>
    private void BuildPlanList()
    {
        Plans.Clear();
        var source = SelectedTabIndex == 0 ? _regularPlans : _candidatePlans;
        foreach (var item in source)
        {
            Plans.Add(item);
        }

        // An empty list shows the failure text and leaves Selected unchanged. Otherwise the count
        // is reported and the first item is selected, which updates the buy button through
        // OnSelectedChanged.
        if (Plans.Count == 0)
        {
            LoadingText = R.Buy_Plans_LoadingFailed;
        }
        else
        {
            LoadingText = $"{R.Buy_PlansLoadComplete}{Plans.Count}{R.Buy_PlansAvailableForPurchase}";
            Selected = Plans.FirstOrDefault();
        }
    }

    /// <summary>
    /// A null response, a response that is not successful or missing data each sets LoadingText and
    /// returns without adding any items, so the cache stays empty and a later call tries again.
    /// </summary>
    private async Task LoadPlansAsync(string token)
    {
        if (_regularPlans.Count == 0)
        {
            var promo = await _promotionsService.GetPointsPromotionsAsync(token);
            if (promo == null)
            {
                LoadingText = R.Buy_LoadPlansFailedCheckInternet;
                return;
            }

            if (!promo.IsSuccess())
            {
                LoadingText = promo.Msg;
                return;
            }

            var data = promo.Data;
            if (data == null)
            {
                LoadingText = R.Buy_Plans_LoadingFailed;
                return;
            }

            // Sorts highlighted rules first, then those with Fr set, then those with a promo
            // slogan, then by ascending Sort with a missing Sort placed last through int.MaxValue,
            // and finally by ascending Amount.
            var orderedRules = (data.Rule ?? new List<PointsRuleDto>())
                .OrderByDescending(r => r.Highlight == true)
                .ThenByDescending(r => r.Fr == true)
                .ThenByDescending(r => !string.IsNullOrEmpty(r.PromoSlogan))
                .ThenBy(r => r.Sort ?? int.MaxValue)
                .ThenBy(r => r.Amount);
            foreach (var r in orderedRules)
            {
                // Shown points are half of DestPoints, using integer division, so 1001 becomes
                // 500. The title uses 0 when DestPoints is null, while the stored value stays
                // null.
                var destPoints = r.DestPoints / 2;
                var title = $"{r.DestPoints.GetValueOrDefault() / 2}{R.Buy_Points}";
                var priceText = FormatAmount(r.Amount);
                string? bonusText = null;
                string? expireText = null;
                string? userExpireText = null;
                DateTime? userExpire = null;
                string? badge = null;
                string? discountText = null;
                string? discountAmountText = null;

                // Zero, negative or missing origin points are turned into null on the rule itself,
                // so the r.OriginPoints / 2 passed below is null rather than 0.
                if ((r.OriginPoints ?? 0) < 1)
                    r.OriginPoints = null;

                if (r.Bonus.HasValue && r.Bonus > 0)
                {
                    bonusText = $"{R.Buy_Gift}{r.Bonus}{Format.Buy_PlanItem_ProductGiftSuffix}";
                }

                if (r.Expire.HasValue && r.Expire > 0)
                {
                    expireText = $"{R.Buy_ExpiredIn}{r.Expire}{R.Buy_Days}";
                }
                if (r.UserExpire.HasValue)
                {
                    userExpire = r.UserExpire.Value;
                    userExpireText = $"{R.Buy_ValidTill}{r.UserExpire.Value.ToString(Format.Common_YMD_HHmm)}";
                }

                // Highlight takes precedence over Fr when both are set.
                if (r.Highlight == true || r.Fr == true)
                {
                    badge = r.Highlight == true ? R.Buy_Deal : r.Fr == true ? "推荐" : null;
                }

                // A positive value in either field marks a discount, but only DiscountAmount
                // supplies SavedAmount, which drives the button's saving text. When both are
                // positive, only the percentage text is set.
                bool hasDiscount = (r.DiscountAmount.HasValue && r.DiscountAmount.Value > 0) ||
                   (r.Discount.HasValue && r.Discount.Value > 0);
                decimal? savedAmount = (r.DiscountAmount.HasValue && r.DiscountAmount.Value > 0) ? r.DiscountAmount : null;
                if (r.Discount.HasValue && r.Discount.Value > 0)
                    discountText = $"{r.Discount.Value.ToString(Format.Number_P2)}{R.Buy_Discount}";
                else if (r.DiscountAmount.HasValue && r.DiscountAmount.Value > 0)
                    discountAmountText = $"{R.Buy_Discount_SaveMoney_1}{r.DiscountAmount.Value.ToString(Format.Number_P2)}{R.Buy_Discount_SaveMoney_2}";

                var planItem = new PlanItem(title, priceText, badge, r.Code, r.Amount, destPoints, r.OriginPoints / 2, R.Buy_RegularPackage, hasDiscount, savedAmount, bonusText, expireText, userExpireText, userExpire, discountText, discountAmountText, r.PromoSlogan);

                _regularPlans.Add(planItem);
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the user's locale.
    /// </summary>
    private static string FormatAmount(decimal amount)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return string.Create(ci, $"{R.Common_Currency}{amount.ToString(Format.Number_P2, ci)}");
    }

    /// <summary>
    /// Builds the text from the currency, the formatted amount and the pay label. When SavedAmount
    /// is positive, the saving text is appended inside the Format parenthesis entries. With nothing
    /// selected it falls back to the plain top-up label.
    /// </summary>
    private void UpdateBuyButton()
    {
        if (Selected == null)
        {
            BuyButtonText = R.Buy_TopUpNow;
            return;
        }

        var amount = Selected.Amount;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var btnText = string.Create(ci, $"{R.Common_Currency}{amount.ToString(Format.Number_P2, ci)}{R.Buy_PayNow}");

        // The pattern is false for null, so a missing saving leaves the plain text.
        if (Selected.SavedAmount is > 0)
        {
            var saveText = string.Create(ci, $"{R.Buy_Button_SaveMoney_1}{Selected.SavedAmount.Value.ToString(Format.Number_P2, ci)}{R.Buy_Button_SaveMoney_2}");
            BuyButtonText = btnText + Format.Common_LeftParentheses + saveText + Format.Common_RightParentheses;
        }
        else
        {
            BuyButtonText = btnText;
        }
    }

    /// <summary>
    /// CanBuy disables the command while nothing is selected. The null check still covers a direct
    /// call made in that state and shows a prompt. The payment view model is built by hand from the
    /// selected item rather than resolved from the service provider.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBuy))]
    private async Task BuyNowAsync()
    {
        if (Selected == null)
        {
            await MessageBox.ShowInfoAsync(R.Buy_Dialop_SelectRechargePackagPrompt, R.Common_Hint, MessageBoxButton.OK);
            return;
        }

        var paymentVm = new PaymentDialogViewModel(Selected, _configService, _dialogs);
        var result = await _dialogs.ShowDialogAsync<PaymentDialogViewModel, bool>(paymentVm, false);
    }

    private bool CanBuy() => Selected != null;


}
