/*
 * Loads the user's points change log in pages from the points service and keeps the rows gathered
 * so far, plus a status line, for a dialog. LoadMoreAsync returns early while a request is running
 * or once nothing is left. Otherwise LoadDataAsync fetches the current page of ten entries and
 * moves to the next page only when the response succeeds. It records the total from the first
 * successful response, appends the converted rows and updates the fields that later LoadMoreAsync
 * calls check.
 */
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Peltebex.ProofMate.ViewModels
{
    public partial class PointsLogDialogViewModel : ViewModelBase
    {
        private const int PageSize = 10;

        private readonly ObservableCollection<PointsLogItem> _items = [];

        [ObservableProperty]
        private string _loadingText = string.Empty;

        private int _page = 1;
        /// <summary>
        /// Starts at int.MaxValue so the early-exit check in LoadMoreAsync can't pass before a real
        /// total is known.
        /// </summary>
        private int _total = int.MaxValue;
        /// <summary>
        /// True only while a request is running, so a second call that arrives meanwhile returns at
        /// once.
        /// </summary>
        private bool _loadingComplete;
        private bool _hasMore = true;
        private bool _isFirstLoad = true;

        public PointsLogDialogViewModel()
        {
        }

        public ObservableCollection<PointsLogItem> Items => _items;

        [RelayCommand]
        private void Close()
        {
            Singleton<DialogService>.Instance.Close<PointsLogDialogViewModel>();
        }

        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task LoadMoreAsync()
        {
            // With a total of 23, the call does nothing once 23 items are loaded and _hasMore is
            // false. A page that fails or returns empty leaves the count below the total, so
            // another attempt is still allowed.
            if (_loadingComplete || (!_hasMore && _items.Count >= _total))
            {
                return;
            }

            _loadingComplete = true;
            try
            {
                // The request sends _page, which moves on only after a successful response.
                await LoadDataAsync(_isFirstLoad);
            }
            finally
            {
                _loadingComplete = false;
            }
        }

        private async Task LoadDataAsync(bool isFirst)
        {
            var token = ConfigService.Instance.Config.Token;
            var response = await Singleton<UserPointsService>.Instance.GetLogsAsync(token, _page, PageSize, "LoadPointsLogDatasetIds", 1);
            if (response == null)
            {
                LoadingText = "无数据";
                return;
            }
            if (!response.IsSuccess())
            {
                LoadingText = response.Msg ?? "无数据";
                return;
            }

            _page++;

            if (isFirst)
            {
                // The total is taken only from the first successful response; if the response has
                // no metadata, the unbounded value stays.
                _total = response.Meta?.Total ?? int.MaxValue;
                _isFirstLoad = false;
            }

            var list = response.Data ?? [];
            foreach (var dto in list)
            {
                // For example, ChangeValue 10 with ChangeType 1 becomes the text "-5", and any
                // other type keeps the value positive. IsAdd is true only for type 0.
                var value = dto.ChangeValue / 2;
                var changeCount = dto.ChangeType == 1 ? value * -1 : value;
                var createTimeText = dto.CreateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                var isAdd = dto.ChangeType == 0;
                _items.Add(new PointsLogItem(changeCount.ToString(), dto.Remark ?? "积分变动", createTimeText, isAdd));
            }

            // If the server gives a total, more pages remain while fewer items than that total are
            // loaded. Without a total, any non-empty page is taken to mean another may follow.
            if (response.Meta?.Total is { } total)
            {
                _hasMore = _items.Count < total;
            }
            else
            {
                _hasMore = list.Count > 0;
            }

            if (_items.Count == 0)
            {
                LoadingText = "暂无积分记录";
            }
            else if (response.Meta?.Total is { } metaTotal)
            {
                LoadingText = !_hasMore
                    ? $"已显示全部，共 {_items.Count}/{metaTotal}"
                    : $"共 {_items.Count}/{metaTotal}";
            }
            else
            {
                LoadingText = !_hasMore
                    ? $"已显示全部，共 {_items.Count}"
                    : $"共 {_items.Count}";
            }
        }

        public record PointsLogItem(string ChangeCountText, string Remark, string CreateTimeText, bool IsAdd);
    }
}
