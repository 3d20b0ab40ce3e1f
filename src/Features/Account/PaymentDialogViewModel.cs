/*
 * Drives the payment dialog for one chosen plan: the constructor copies the plan's title and price
 * for display, the initialize command requests a payment QR code for the plan's code, and the
 * refresh command asks the server whether that order has been paid. Loading the QR code is the
 * only step that sets OrderNo, from a response header, so it must run before a refresh can query
 * anything. Both commands toggle IsLoading and LoadingText around their work and show failures in
 * message boxes rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Bindings;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Account;

public partial class PaymentDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The plan whose Code is sent with the QR-code order request.
    /// </summary>
    private readonly BuyDialogViewModel.PlanItem _plan;
    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;

    [ObservableProperty] private string _title = "VIP年费";
    [ObservableProperty] private string _planTitle = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private string _orderNo = string.Empty;
    [ObservableProperty] private string _tips = "使用微信扫一扫进行付款";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _loadingText = string.Empty;

    public PaymentDialogViewModel(BuyDialogViewModel.PlanItem plan, IConfigService configService, IDialogService dialogs)
    {
        _plan = plan;
        _configService = configService;
        _dialogs = dialogs;
        
        // Display fields are copied once here and are not updated if the plan object changes
        // later.
        PlanTitle = plan.Title;
        AmountText = plan.PriceText;
    }

    [RelayCommand]
    private void Close()
    {
        _dialogs.Close<PaymentDialogViewModel>();
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        await LoadQrImageAsync();
    }

    private async Task LoadQrImageAsync()
    {
        try
        {
            IsLoading = true;
            LoadingText = "正在加载";

            // A null token becomes empty so one check covers both cases, and the resulting
            // UnauthorizedAccessException is caught below and shown as a warning rather than an
            // error.
            var token = _configService.Config.Token ?? string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                throw new UnauthorizedAccessException("未登录，请先登录");
            }

            var dto = new OrderRequestDto { PromoItemCode = _plan.Code ?? string.Empty };
            var apiResponse = await ApiClient.PostJsonBinaryResponseAsync(
                ApiEndpoints.OrderPaymentQrCode,
                dto,
                token);

            if (apiResponse == null)
            {
                throw new Exception("无法获取二维码");
            }

            // Any status outside 200 to 299 is treated as a failure, so a 404 produces a message
            // containing "404", while a 204 passes this check.
            var status = (int)apiResponse.StatusCode;
            if (status < 200 || status >= 300)
            {
                throw new Exception($"获取二维码失败，状态码: {status}");
            }

            // 从响应头获取序号（LString）
            if (apiResponse.Headers.TryGetValues("LString", out var lString))
            {
                // If the header is absent, OrderNo keeps its previous value, which starts out
                // empty, and RefreshAsync then refuses to query.
                OrderNo = lString.FirstOrDefault() ?? string.Empty;
            }

            // Holds any decoding failure so the response stream can be disposed before the failure
            // is rethrown.
            Exception? innerException = null;

            // 检查是否返回了二进制数据（流）
            if (apiResponse.Data != null)
            {
                var stream = apiResponse.Data;
                try
                {
                    // The body is copied into memory and rewound to position 0, because
                    // CopyToAsync leaves the position at the end and the Bitmap must read from the
                    // start.
                    MemoryStream ms = new MemoryStream();
                    await stream.CopyToAsync(ms);
                    ms.Position = 0;

                    // 将流转换为 Bitmap
                    QrImage = new Bitmap(ms);
                }
                catch (Exception e)
                {
                    innerException = e;
                }

                // 销毁流
                await stream.DisposeAsync();

                if (innerException != null)
                {
                    throw innerException;
                }
            }
            else
            {
                throw new Exception("返回数据为空");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Login problems show a warning with Yes/No buttons, while every other failure shows
            // an error with OK.
            await MessageBox.ShowWarningAsync("警告", ex.Message, MessageBoxButton.YesNo);
        }
        catch (Exception ex)
        {
            await MessageBox.ShowErrorAsync("错误", ex.Message, MessageBoxButton.OK);
        }
        finally
        {
            // Runs on every path, including handled failures, so the loading overlay is always
            // cleared.
            IsLoading = false;
            LoadingText = string.Empty;
        }
    }

    /// <summary>
    /// 查询订单状态
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Stops a status query before a QR load has produced an order number.
        if (string.IsNullOrWhiteSpace(OrderNo))
        {
            await MessageBox.ShowInfoAsync("提示", "请先输入订单号", MessageBoxButton.OK);
            return;
        }

        try
        {
            IsLoading = true;
            LoadingText = "请前往微信完成支付";

            // This token is passed as-is, with no empty check, unlike the one used in the QR load.
            var token = _configService.Config.Token;
            var url = ApiClient.CreateCompleteUrl(ApiEndpoints.OrderPaymentQueryStatus, new Dictionary<string, string> { { "OrderNo", OrderNo } });

            var response = await ApiClient.GetJsonAsync<TibetanTongApiResponse<string>>(url, token);
            if (response == null)
            {
                await MessageBox.ShowErrorAsync("出错啦", "获取订单状态失败", MessageBoxButton.OK);
                return;
            }

            // 解析订单状态
            if (Enum.TryParse<OrderStatusDto>(response.Data, out var status))
            {
                // Only a successful response whose data parses to Completed closes the dialog. Any
                // other parsed status falls through to the retry prompt below.
                if (response.IsSuccess() && status == OrderStatusDto.Completed)
                {
                    await MessageBox.ShowSuccessAsync("支付成功", "支付成功，VIP立即生效，欢迎使用", MessageBoxButton.OK);
                    _dialogs.Close<PaymentDialogViewModel>();
                    return;
                }
            }
            else
            {
                // After this error box, control still reaches the retry prompt, so a parse failure
                // shows two message boxes.
                await MessageBox.ShowErrorAsync("出错啦", "获取订单状态失败", MessageBoxButton.OK);
            }

            // Reached for every outcome other than a completed payment, inviting the user to press
            // refresh again.
            await MessageBox.ShowInfoAsync("提示", "未支付成功，请点击刷新重试", MessageBoxButton.OK);
        }
        catch (UnauthorizedAccessException ex)
        {
            await MessageBox.ShowWarningAsync("警告", ex.Message, MessageBoxButton.YesNo);
        }
        catch (Exception ex)
        {
            await MessageBox.ShowErrorAsync("出错啦", ex.Message, MessageBoxButton.OK);
        }
        finally
        {
            IsLoading = false;
            LoadingText = string.Empty;
        }
    }
}
