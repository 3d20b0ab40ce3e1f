/*
 * Loads the signed-in user's points log one page at a time through the LoadMore command and
 * appends each entry to Items as a PointsLogItem. LoadMore raises _pageIndex first, and
 * LoadLogsAsync sends the previous value as the page number; if the load fails, the index is
 * stepped back. The first successful response records the total count. Every load updates
 * LoadingText with a progress message, an empty message or an error. The Close command closes the
 * dialog through the dialog service.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Account;

/// <summary>
/// 积分日志对话框 VM：加载当前登录用户积分日志，带「加载更多」分页。
/// </summary>
public partial class PointsLogDialogViewModel : ViewModelBase
{
    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;
    private readonly UserPointsService _userPoints;

    private const int PageSize = 10;
    /// <summary>
    /// Holds the next page number plus one, because LoadMore increments it before each request.
    /// </summary>
    private int _pageIndex = 1;
    /// <summary>
    /// Stays unknown (int.MaxValue) until the first successful response supplies a total.
    /// </summary>
    private int _total = int.MaxValue;
    private bool _isLoading;
    private readonly ObservableCollection<PointsLogItem> _items = new();
    private bool _hasMore = true;
    private bool _isFirstLoad = true;

    [ObservableProperty]
    private string _loadingText = string.Empty;

    public ObservableCollection<PointsLogItem> Items => _items;

    public PointsLogDialogViewModel(
        IConfigService configService,
        IDialogService dialogs,
        UserPointsService userPoints)
    {
        _configService = configService;
        _dialogs = dialogs;
        _userPoints = userPoints;
    }

    [RelayCommand]
    private void Close() => _dialogs.Close<PointsLogDialogViewModel>();

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task LoadMore()
    {
        // Skips the call while a load is already running. It also skips once no more pages are
        // expected and the list has reached the recorded total.
        if (_isLoading || (!_hasMore && Items.Count >= _total)) return;
        _isLoading = true;
        try
        {
            // Increments before the request, so the first call sends page 1 (2 - 1).
            _pageIndex++;
            await LoadLogsAsync(_isFirstLoad);
        }
        catch
        {
            // Rolls back the page advance when the request throws, so a retry asks for the same
            // page.
            _pageIndex--;
            throw;
        }
        finally
        {
            _isLoading = false;
        }
    }

    //
    // 加载积分日志
    //
    private async Task LoadLogsAsync(bool isFirstTime)
    {
        string token = _configService.Config.Token;
        TibetanTongApiResponse<List<UserPointsLogDto>>? response =
            await _userPoints.GetLogsAsync(token, _pageIndex - 1, PageSize, TextTable.PointsLogFilter(), 1);
        if (response is null)
        {
            LoadingText = TextTable.PointsLogLoadFailed();
            // Rolls back the page so the next LoadMore retries it. LoadMore's catch does not run
            // here, so there is no second decrement.
            _pageIndex--;
            return;
        }

        if (!response.IsSuccess())
        {
            LoadingText = response.Msg;
            _pageIndex--;
            return;
        }

        if (isFirstTime)
        {
            // 首次加载后，从响应 meta 记下接口「总记录数」，缺失则视为未知
            _total = response.Meta?.Total ?? int.MaxValue;
            // Cleared only after a successful response, so a failed first load is retried as a
            // first load.
            _isFirstLoad = false;
        }

        List<UserPointsLogDto> data = response.Data ?? new List<UserPointsLogDto>();
        foreach (UserPointsLogDto dto in data)
        {
            // Uses integer division, so a ChangeValue of 7 shows as 3 and one of -5 shows as -2.
            // Type 1 then flips the sign.
            int sub         = dto.ChangeValue / 2;
            int changePoint = dto.ChangeType == 1 ? sub * -1 : sub; // 1 为扣除

            string remark = dto.Remark ?? TextTable.GetEntry288();

            string time = dto.CreateTime.ToString(TextTable.DateTimeFormat(), CultureInfo.InvariantCulture);

            // True only for ChangeType 0. Any other type shows as not added.
            bool isAdd = dto.ChangeType == 0;
            Items.Add(new PointsLogItem(
                ChangeCountText: changePoint.ToString(),
                Remark: remark,
                CreateTimeText: time,
                IsAdd: isAdd));
        }

        // 「加载更多」是否还可点：有 total 时按 total 判断，否则本页无数据即视为结束
        int? total = response.Meta?.Total;
        if (total.HasValue)
        {
            int t = total.GetValueOrDefault();
            // For example, with a total of 23, pages of 10, 10 and 3 bring Items to 23, so nothing
            // more is expected.
            _hasMore = Items.Count < t;
        }
        else
        {
            // Without a total, only an empty page marks the end.
            _hasMore = data.Count > 0;
        }

        // Tests the whole accumulated list, not just this page, so the empty message appears only
        // when nothing has ever loaded.
        if (Items.Count == 0)
        {
            LoadingText = TextTable.PointsLogEmpty();
        }
        else if (total.HasValue)
        {
            int t = total.GetValueOrDefault();
            LoadingText = _hasMore
                ? $"{TextTable.PointsLogLoadedPrefix()}{Items.Count}{TextTable.CountSeparator()}{t}"
                : $"{TextTable.PointsLogAllLoadedPrefix()}{Items.Count}{TextTable.CountSeparator()}{t}";
        }
        else
        {
            LoadingText = _hasMore
                ? $"{TextTable.PointsLogLoadedPrefix()}{Items.Count}"
                : $"{TextTable.PointsLogAllLoadedPrefix()}{Items.Count}";
        }
    }

    /// <summary>积分日志列表条目</summary>
    /// <param name="ChangeCountText">积分变化</param>
    /// <param name="Remark">备注</param>
    /// <param name="CreateTimeText">操作时间</param>
    /// <param name="IsAdd">true 表示增加</param>
    public record PointsLogItem(string ChangeCountText, string Remark, string CreateTimeText, bool IsAdd);
}
