using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Shared;

namespace Peltebex.ProofMate.ViewModels
{
    /// <summary>
    /// View model for the user information dialog displaying user stats, VIP status, and points.
    /// </summary>
    public partial class UserInfoDialogViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _userName = string.Empty;

        [ObservableProperty]
        private string _vipExpireText;

        [ObservableProperty]
        private string _loadingText = string.Empty;

        [ObservableProperty]
        private string _roleType;

        [ObservableProperty]
        private string _pointRateText;

        [ObservableProperty]
        private int _points;

        [ObservableProperty]
        private int _adPoints;

        [ObservableProperty]
        private string _recentExpireText;

        /// <summary>
        /// Gets the display text for the current role type.
        /// </summary>
        public string RoleTypeText => RoleType == "icesnow" ? "普通用户" : RoleType;

        /// <summary>
        /// Gets the number of recharge points converted to usage times (points / 2).
        /// </summary>
        public int RechargeTimes => Points / 2;

        /// <summary>
        /// Gets the number of gift points converted to usage times (adPoints / 2).
        /// </summary>
        public int GiftTimes => AdPoints / 2;

        /// <summary>
        /// Gets the total available usage times (recharge + gift).
        /// </summary>
        public int TotalTimes => RechargeTimes + GiftTimes;

        /// <summary>
        /// Command to close the dialog.
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            DialogService.Instance.Close<UserInfoDialogViewModel>();
        }

        /// <summary>
        /// Command to fetch available points and user information from the Tibetan Tong service.
        /// </summary>
        [RelayCommand]
        private async Task FetchPointsAsync()
        {
            LoadingText = I18N.UserInfoFetching;

            try
            {
                // Get configured token
                string? token = ConfigService.Instance.Config.Token;

                // Call Tibetan Tong API
                var resp = await UserPointsService.Instance.GetAvailableAsync(token);

                if (resp == null)
                {
                    LoadingText = I18N.UserInfoQueryFailed;
                    return;
                }

                // Check if API returned an error (non-zero code)
                if (!resp.IsSuccess())
                {
                    // Shows the server's message when it has one, otherwise a generic failure
                    // text.
                    LoadingText = resp.Msg ?? I18N.UserInfoQueryFailed;
                    return;
                }

                if (resp.Data != null)
                {
                    Points = resp.Data.Points;
                    AdPoints = resp.Data.AdPoints;

                    // These values are computed from Points and AdPoints, so they need their own
                    // change notifications to refresh.
                    OnPropertyChanged(nameof(RechargeTimes));
                    OnPropertyChanged(nameof(GiftTimes));
                    OnPropertyChanged(nameof(TotalTimes));

                    // A missing VIP expiry date shows the localized "none" text.
                    VipExpireText = resp.Data.VipExpireDate?.ToString(I18N.DateTimeFormatShort) ?? I18N.UserInfoNone;

                    RoleType = resp.Data.RoleType;
                    // RoleTypeText depends on RoleType, so it is raised by hand after RoleType is
                    // set.
                    OnPropertyChanged(nameof(RoleTypeText));

                    // Calculate the most recent non-expired points expiration date
                    RecentExpireText = I18N.UserInfoNone;

                    var pointsExpireDay = resp.Data.PointsExpireDay;
                    if (pointsExpireDay != null && pointsExpireDay.Count > 0)
                    {
                        // Earliest non-expired day (day >= 0)
                        int? nonExpiredRechargeDay = null;
                        int nonExpiredRechargePoints = 0;

                        // Any time (fallback)
                        int? anyDay = null;
                        int anyDayPoints = 0;

                        foreach (var kvp in pointsExpireDay)
                        {
                            // Keys are day counts stored as strings; a key that does not parse is
                            // skipped.
                            if (!int.TryParse(kvp.Key, out int day))
                                continue;

                            int pts = kvp.Value;

                            // Track the day with the smallest numeric Key as the "any period" fallback
                            if (anyDay == null || day < anyDay.Value)
                            {
                                // When two keys give the same number, the first one seen is kept.
                                anyDay = day;
                                anyDayPoints = pts;
                            }

                            // Only non-expired entries are eligible for expiry reminders
                            if (day >= 0)
                            {
                                if (nonExpiredRechargeDay == null || day < nonExpiredRechargeDay.Value)
                                {
                                    nonExpiredRechargeDay = day;
                                    nonExpiredRechargePoints = pts;
                                }
                            }
                        }

                        // An entry with day 0 or more is preferred; if none exists, the smallest
                        // day is used, even a negative one. With keys "-3" and "5", day 5 wins.
                        int? chosenDay = nonExpiredRechargeDay ?? anyDay;
                        int chosenPoints = nonExpiredRechargeDay != null ? nonExpiredRechargePoints : anyDayPoints;

                        // A bucket with zero points leaves the text as "none" even when later
                        // buckets hold points.
                        if (chosenDay != null && chosenPoints > 0)
                        {
                            int times = chosenPoints / 2; // 2 credits = 1 proofread text
                            // With 5 points in 12 days, times is 2 and the text reads 2, the times
                            // noun, 12, then the days noun; a single point gives 0 and shows
                            // "none".
                            RecentExpireText = times > 0 ? $"{times}{I18N.TimesNoun}{chosenDay}{I18N.DaysNoun}" : I18N.UserInfoNone;
                        }
                    }

                    // Cleared only after the data is applied, so the loading text stays visible
                    // while the update runs.
                    LoadingText = string.Empty;
                }
                else
                {
                    LoadingText = I18N.UserInfoNoData;
                }

                // Also fetch user config to show point rate in dialog
                var userConfig = await ConfigService.Instance.GetUserConfigAsync();
                // A null config puts an empty value between the prefix and the suffix.
                PointRateText = $"{I18N.UserInfoPointRatePrefix}{userConfig?.PointRate}{I18N.PointsRatePostfix}";
            }
            catch (System.UnauthorizedAccessException)
            {
                // This catch comes before the general one; an expired token asks the user to enter
                // it again instead of showing the raw exception text.
                LoadingText = I18N.TokenExpiredReenterMsg;
            }
            catch (Exception ex)
            {
                LoadingText = ex.Message;
            }
        }

        [RelayCommand]
        private async Task OpenPointsLogAsync()
        {
            var dlg = new PointsLogDialogViewModel();
            await DialogService.Instance.ShowDialogAsync<PointsLogDialogViewModel, bool>(dlg, false);
        }
    }
}
