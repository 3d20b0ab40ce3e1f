/*
 * Holds one purchasable plan: fixed display texts and raw values set once in the constructor, plus
 * countdown texts that change over time. The constructor ends with InitCountdown, which picks a
 * countdown style from the plan's member expiry. That style is nothing when there is no expiry, a
 * fixed expired text once it has passed, a per-second DispatcherTimer when under one day remains,
 * and otherwise a short animated count of days. Every countdown update goes through
 * SetCountdownSegments, which sets the prefix, number and suffix and their joined CountdownText,
 * so the view can bind either form.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.ViewModels;

public partial class BuyDialogViewModel
{
    /// <summary>
    ///     积分方案视图模型，包含展示文本与原始数值。
    /// </summary>
    public class PlanItem : ObservableObject
    {
        public PlanItem(string title, string priceText, string? badge, string? code, decimal amount,
            int? destPoints, int? originPoints, string? category, bool hasDiscount, decimal? savedAmount, string? bonusText, string? expireText, string? userExpireText, DateTime? userExpire, string? discountText, string? discountAmountText, string? promoSlogan)
        {
            Title = title;
            PriceText = priceText;
            Badge = badge;
            Code = code;
            Amount = amount;
            DestPoints = destPoints;
            OriginPoints = originPoints;
            Category = category;
            HasDiscount = hasDiscount;
            SavedAmount = savedAmount;
            BonusText = bonusText;
            ExpireText = expireText;
            UserExpireText = userExpireText;
            UserExpire = userExpire;
            DiscountText = discountText;
            DiscountAmountText = discountAmountText;
            PromoSlogan = promoSlogan;
            // InitCountdown must run after UserExpire is assigned, because it reads that value.
            InitCountdown();
        }

        /// <summary>
        ///     积分文案，例如“1180 积分”。
        /// </summary>
        public string Title { get; }

        /// <summary>
        ///     价格文案，例如“25.00 元”。
        /// </summary>
        public string PriceText { get; }

        /// <summary>
        ///     角标信息，可能为空。
        /// </summary>
        public string? Badge { get; }

        /// <summary>
        ///     服务器提供的方案编码。
        /// </summary>
        public string? Code { get; }

        /// <summary>
        ///     现价。
        /// </summary>
        public decimal Amount { get; }

        /// <summary>
        ///     目标（到账）积分。
        /// </summary>
        public int? DestPoints { get; }

        /// <summary>
        ///     原始积分，仅当原始积分>0 才赋值。
        /// </summary>
        public int? OriginPoints { get; }

        /// <summary>
        ///     方案分类。
        /// </summary>
        public string? Category { get; }

        /// <summary>
        ///     是否有优惠。
        /// </summary>
        public bool HasDiscount { get; }

        /// <summary>
        ///     节省金额。
        /// </summary>
        public decimal? SavedAmount { get; }

        /// <summary>
        ///     【赠送积分】xxx
        /// </summary>
        public string? BonusText { get; }

        /// <summary>
        ///     【积分到期时间】xxx
        /// </summary>
        public string? ExpireText { get; }

        /// <summary>
        ///     【会员到期时间】xxx
        /// </summary>
        public string? UserExpireText { get; }

        /// <summary>
        ///     本条记录的会员到期时间（用于倒计时）
        /// </summary>
        public DateTime? UserExpire { get; }

        /// <summary>
        ///     【XX 折】xxx
        /// </summary>
        public string? DiscountText { get; }

        /// <summary>
        ///     【立 省XXX】xxx
        /// </summary>
        public string? DiscountAmountText { get; }

        /// <summary>
        ///     促销标语。
        /// </summary>
        public string? PromoSlogan { get; }

        private string? _countdownText;

        /// <summary>
        ///     倒计时显示文本（HH:mm:ss 或 “已到期”）。
        /// </summary>
        public string? CountdownText
        {
            get => _countdownText;
            // SetProperty raises change notification only when the value actually differs.
            set => SetProperty(ref _countdownText, value);
        }

        // 倒计时分段
        private string? _countdownPrefix;
        public string? CountdownPrefix { get => _countdownPrefix; set => SetProperty(ref _countdownPrefix, value); }

        private string? _countdownNumber;
        public string? CountdownNumber { get => _countdownNumber; set => SetProperty(ref _countdownNumber, value); }

        private string? _countdownSuffix;
        public string? CountdownSuffix { get => _countdownSuffix; set => SetProperty(ref _countdownSuffix, value); }

        /// <summary>
        ///     是否存在会员到期时间（仅会员方案需要显示倒计时）。
        /// </summary>
        public bool HasCountdown => UserExpire != null;

        /// <summary>
        /// The timer is created only for expiries less than a day away, and it stops on its own
        /// tick once the expiry passes.
        /// </summary>
        private DispatcherTimer? _timer;

        /// <summary>
        ///     初始化倒计时逻辑（构造时调用）。
        /// </summary>
        private void InitCountdown()
        {
            if (UserExpire == null) return;
            var now = DateTime.Now;
            // 使用客户端时间（当前机器时间）作为参考计算倒计时。
            var span = UserExpire.Value - now;
            // An expiry that has already passed shows only the expired text, with empty prefix and
            // suffix and no timer.
            if (span.TotalSeconds <= 0)
            {
                SetCountdownSegments(string.Empty, LanguageService.Instance["Buy.CountdownExpired"], string.Empty);
                return;
            }

            if (span.TotalDays < 1)
            {
                SetCountdown(span);
            }
            else
            {
                // Whole days are floored, so 3.6 days shows 3. The display counts down from
                // days+10 to days at 55 ms per step (13, 12, ... 3), which is eleven steps over
                // about 0.6 seconds. The task is not awaited, so construction does not wait for
                // it.
                var days = (int)Math.Floor(span.TotalDays);
                _ = SetCountdownAnimated(days + 10, days, 55);
            }
        }

        private void SetCountdownSegments(string prefix, string number, string suffix)
        {
            CountdownPrefix = prefix;
            CountdownNumber = number;
            CountdownSuffix = suffix;
            CountdownText = prefix + number + suffix;
        }

        /// <summary>
        ///     动画从 fromValue 到 toValue 的倒计时，使用 await 等待完成。
        /// </summary>
        /// <param name="fromValue"></param>
        /// <param name="toValue"></param>
        /// <param name="intervalMs"></param>
        private async Task SetCountdownAnimated(int fromValue, int toValue, int intervalMs)
        {
            // A start value below the target skips the animation and shows the target directly.
            if (fromValue < toValue)
            {
                SetCountdownSegments("到期倒计时 ", toValue.ToString(CultureInfo.InvariantCulture), " 天 ");
                return;
            }

            for (var i = fromValue; i >= toValue; i--)
            {
                // Each update is marshalled to the UI thread and awaited before i is decremented.
                // The lambda shares the loop variable, so awaiting here makes it read this step's
                // value.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SetCountdownSegments("到期倒计时 ", i.ToString(CultureInfo.InvariantCulture), " 天 ");
                });
                await Task.Delay(intervalMs);
            }
        }

        /// <summary>
        ///     仅订阅一次计时。
        /// </summary>
        private void SetCountdown(TimeSpan span)
        {
            // 初始显示为 HH : mm : ss，使用 Avalonia Dispatcher 安全更新
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTimerTick;
            // The first value is shown immediately; without this, the text would stay empty until
            // the first tick a second later.
            SetCountdownSegments(LanguageService.Instance["Buy.CountdownPrefix"], FormatTimeSpan(span), LanguageService.Instance["Buy.CountdownSuffix"]);
            _timer.Start();
        }

        /// <summary>
        ///     将 TimeSpan 格式化为 HH:mm:ss。
        /// </summary>
        private static string FormatTimeSpan(TimeSpan t)
        {
            if (t.TotalSeconds < 0) return LanguageService.Instance["Buy.CountdownExpired"];
            // Hours come from the truncated TotalHours, while minutes and seconds are the span's
            // components, so 1 h 5 min 9.7 s gives "01:05:09".
            var hh = ((int)t.TotalHours).ToString("00", CultureInfo.InvariantCulture);
            var mm = t.Minutes.ToString("00", CultureInfo.InvariantCulture);
            var ss = t.Seconds.ToString("00", CultureInfo.InvariantCulture);
            return $"{hh}:{mm}:{ss}";
        }

        /// <summary>
        ///     Timer 每秒回调：更新剩余时间，归 0 时处理到期并停止计时器。
        /// </summary>
        private void OnTimerTick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;
            // The remaining time is recomputed from the clock on every tick rather than
            // decremented, so late ticks do not add drift. UserExpire is non-null here because the
            // timer exists only when it is set.
            var span = UserExpire!.Value - now;
            if (span.TotalSeconds <= 0)
            {
                SetCountdownSegments(LanguageService.Instance["Buy.CountdownPrefix"], LanguageService.Instance["Buy.CountdownExpired"], LanguageService.Instance["Buy.CountdownSuffix"]);
                // Once the expiry has passed the timer stops, so the expired text stays and no
                // further ticks run.
                _timer?.Stop();
            }
            else
            {
                SetCountdownSegments(LanguageService.Instance["Buy.CountdownPrefix"], FormatTimeSpan(span), LanguageService.Instance["Buy.CountdownSuffix"]);
            }
        }
    }
}
