/*
 * A payment test screen drives one order from creation to a final status, and the file also holds
 * small bindable item models for review lists. On load it makes sure a device id exists, then
 * reads the product name and price from the server. StartPay creates an order, opens the returned
 * pay URL in the browser and starts a timer that polls the order. ManualQuery checks the order on
 * demand. Both paths pass the result to ApplyOrder, which sets the message and the waiting flag,
 * and polling stops on paid, closed or failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvetec.App.Services;
using Lanvetec.Infrastructure.Payment;

namespace Lanvetec.App.ViewModels;

public partial class PaymentTestViewModel : ObservableObject
{
    /// <summary>
    /// The constructor replaces this default when settings hold a non-blank payment base URL; every
    /// client call reads it trimmed through NewClient.
    /// </summary>
    [ObservableProperty] private string _baseUrl = "https://archive.payments.example";
    [ObservableProperty] private string _productName = "Lanvetec 支付链路测试";
    [ObservableProperty] private string _priceText = "—";
    [ObservableProperty] private string _statusText = "尚未发起支付";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _orderIdText = "";
    [ObservableProperty] private bool _isWaitingPayment;

    /// <summary>
    /// Together with MaxPolls this caps automatic polling at 20 ticks × 3000 ms, about one minute.
    /// </summary>
    private const int PollIntervalMs = 3000;
    private const int MaxPolls = 20;
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// An empty value means no order exists yet, and PollOnceAsync and ManualQuery return early on
    /// it.
    /// </summary>
    private string _orderId = "";
    private int _pollCount;

    public PaymentTestViewModel()
    {
        var s = AppServices.Settings;
        if (!string.IsNullOrWhiteSpace(s.PaymentBaseUrl)) BaseUrl = s.PaymentBaseUrl.Trim();
    }

    public async System.Threading.Tasks.Task OnLoadedAsync()
    {
        // This must run before StartPay, because CreateOrderAsync sends the device id from
        // settings.
        EnsureDeviceId();
        await RefreshCatalogAsync();
    }

    private void EnsureDeviceId()
    {
        var s = AppServices.Settings;
        if (string.IsNullOrWhiteSpace(s.DeviceId))
        {
            // The id is "pc_" plus the first 12 hex characters of a dashless GUID, giving 15
            // characters. It is saved at once so the same id is reused after a restart.
            s.DeviceId = "pc_" + Guid.NewGuid().ToString("N")[..12];
            AppServices.SaveSettings();
        }
    }

    /// <summary>
    /// A fresh client is built per call, so an edited BaseUrl takes effect on the next request.
    /// </summary>
    private AlipayPaymentClient NewClient() => new(BaseUrl.Trim());

    /// <summary>拉取服务端商品目录，展示真实价格/名称。</summary>
    private async System.Threading.Tasks.Task RefreshCatalogAsync()
    {
        try
        {
            var p = await NewClient().GetProductAsync("lanvetec_payment_test");
            ProductName = p.Name;
            // Converts cents to yuan, e.g. 1990 → 19.90 → "¥19.90".
            PriceText = $"¥{p.AmountCents / 100.0:F2}";
        }
        catch (Exception ex)
        {
            PriceText = "—";
            StatusText = "无法读取服务端商品目录：" + Friendly(ex);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task StartPay()
    {
        // The busy guard stops a second order from being created while one is in flight; finally
        // clears it even on failure.
        if (IsBusy) return;
        IsBusy = true;
        IsWaitingPayment = false;
        try
        {
            StatusText = "正在创建订单…";
            var order = await NewClient().CreateOrderAsync("lanvetec_payment_test", AppServices.Settings.DeviceId);
            _orderId = order.OrderId;
            OrderIdText = "订单号：" + order.OrderId;
            PriceText = $"¥{order.AmountCents / 100.0:F2}"; // 以服务端返回金额为准校正
            // UseShellExecute hands the URL to the shell, so it opens in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(order.PayUrl)
            {
                UseShellExecute = true
            });
            StatusText = "已在浏览器打开支付宝收银台，等待支付…";
            IsWaitingPayment = true;
            StartPolling();
        }
        catch (PaymentBlockedException pb)
        {
            // 生产支付门受控边界：明确提示，不崩溃（爸妈可见）
            StatusText = pb.Reason == "WAITING_ALIPAY_APP_ONLINE"
                ? "⚠️ 支付宝应用尚未确认可生产交易（WAITING_ALIPAY_APP_ONLINE）。\n请先在支付宝开放平台确认「案同学」应用已上线、电脑网站支付已生效，然后联系开发者开启生产门。"
                : "⚠️ 支付被阻止：" + pb.Message;
        }
        catch (Exception ex)
        {
            StatusText = "❌ 发起支付失败：" + Friendly(ex);
        }
        finally { IsBusy = false; }
    }

    private void StartPolling()
    {
        // Stops any previous timer and resets the counter, so a repeated payment does not leave
        // two timers ticking on a shared count.
        _pollTimer?.Stop();
        _pollCount = 0;
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PollIntervalMs) };
        // Each tick runs one poll on the dispatcher thread, so the bound properties are set on the
        // UI thread.
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();
        _pollTimer.Start();
    }

    private async System.Threading.Tasks.Task PollOnceAsync()
    {
        if (string.IsNullOrEmpty(_orderId)) return;
        // The count rises before the request, so failed requests also count toward MaxPolls.
        _pollCount++;
        try
        {
            var order = await NewClient().GetOrderAsync(_orderId);
            ApplyOrder(order);
            // These three statuses are final; other statuses keep the timer running.
            if (order.Status is "paid" or "closed" or "failed")
            {
                StopPolling();
                return;
            }
        }
        catch (Exception ex)
        {
            // An error does not stop polling; the next tick retries until the cap.
            StatusText = "查询订单失败：" + Friendly(ex);
        }

        // Reached only after a non-final status or an error. For example, a 20th tick that still
        // sees "paying" stops the timer and asks the user to confirm manually.
        if (_pollCount >= MaxPolls)
        {
            StopPolling();
            StatusText = "⏳ 已自动轮询一段时间仍未确认，请点击下方「我已完成支付，重新查询」手动确认。";
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ManualQuery()
    {
        // Shares IsBusy with StartPay, so a manual check and an order creation never run at once.
        if (string.IsNullOrEmpty(_orderId) || IsBusy) return;
        IsBusy = true;
        try
        {
            StatusText = "正在与支付宝核对订单状态…";
            var order = await NewClient().QueryOrderAsync(_orderId);
            ApplyOrder(order);
            // A non-final result here does not restart polling that has already stopped.
            if (order.Status is "paid" or "closed" or "failed")
                StopPolling();
        }
        catch (Exception ex)
        {
            StatusText = "❌ 查单失败：" + Friendly(ex);
        }
        finally { IsBusy = false; }
    }

    /// <summary>把查询结果翻译成爸妈看得懂的状态（不暴露 JSON/状态码）。</summary>
    private void ApplyOrder(PaymentOrderInfo order)
    {
        // Unknown statuses are shown raw and leave IsWaitingPayment unchanged.
        switch (order.Status)
        {
            case "paid":
                IsWaitingPayment = false;
                StatusText = order.Benefit is null
                    ? "✅ 支付成功！"
                    : $"✅ 支付成功！测试权益已到账（{order.Benefit.Type} +{order.Benefit.Value}，{order.Benefit.GrantedAt}）";
                break;
            case "closed":
                IsWaitingPayment = false;
                StatusText = "支付已关闭（未完成支付）。可重新发起测试支付。";
                break;
            case "failed":
                IsWaitingPayment = false;
                StatusText = "支付失败。";
                break;
            case "paying":
            case "created":
                IsWaitingPayment = true;
                StatusText = "等待支付中…（完成支付后请稍候，或点下方按钮手动确认）";
                break;
            default:
                StatusText = "订单状态：" + order.Status;
                break;
        }
    }

    private void StopPolling()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
        // Unlike Stop, this also clears the waiting flag.
        IsWaitingPayment = false;
    }

    private static string Friendly(Exception ex) => ex.Message;

    /// <summary>
    /// Only halts the timer. The order id and waiting flag are kept, so ManualQuery still works
    /// afterwards.
    /// </summary>
    public void Stop() { _pollTimer?.Stop(); _pollTimer = null; }
}

public sealed partial class PendingRecordVM : ObservableObject
{
    /// <summary>
    /// Only the properties marked ObservableProperty raise change notifications; Title and
    /// EditTitle are plain settable properties and do not.
    /// </summary>
    public long RecordId { get; init; }
    /// <summary>
    /// New records start selected.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
    public bool IsWorkDomain { get; init; }
    /// <summary>
    /// IsWorkDomain is init-only, so this label is fixed for the item's lifetime.
    /// </summary>
    public string DomainLabel => IsWorkDomain ? "职场档案" : "个人档案";
    public string TypeLabel { get; init; } = "";
    public string Icon { get; init; } = "📄";
    public string Title { get; set; } = "";
    public string DateText { get; init; } = "";
    public string ConfidenceText { get; init; } = "";
    public string SourceText { get; init; } = "";
    public List<string> AttrLines { get; init; } = new();
    public List<EditableAttrVM> EditableAttrs { get; init; } = new();
    public List<long> EvidenceIds { get; init; } = new();
    public List<SourceLineVM> SourceLines { get; init; } = new();
    public string EditTitle { get; set; } = "";
    [ObservableProperty] private bool _editMode;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isHighlighted;
}

public sealed class SourceLineVM
{
    public long EvidenceId { get; init; }
    public required string FileName { get; init; }
    /// <summary>
    /// Joins the evidence id and file name with '|', e.g. 42 and "a.pdf" give "42|a.pdf".
    /// </summary>
    public string Payload => $"{EvidenceId}|{FileName}";
}

public sealed class EditableAttrVM
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Settable for editing, but changes raise no notification.
    /// </summary>
    public string Value { get; set; } = "";
}

public sealed partial class ConflictCardVM : ObservableObject
{
    public long ConflictId { get; init; }
    public long RecordId { get; init; }
    public string RecordTitle { get; init; } = "";
    public bool IsDeferred { get; init; }
    public bool IsWorkDomain { get; init; }
    public string DomainLabel => IsWorkDomain ? "职场档案" : "个人档案";
    public string FieldLabel { get; init; } = "";
    public string OptionA { get; init; } = "";
    public string OptionB { get; init; } = "";
    public string SourceA { get; init; } = "";
    public string SourceB { get; init; } = "";
    /// <summary>
    /// Editable alternative to OptionA and OptionB; it raises no change notification.
    /// </summary>
    public string ManualValue { get; set; } = "";
    [ObservableProperty] private bool _isHighlighted;
}

public sealed partial class FailedFileVM : ObservableObject
{
    public long FileId { get; init; }
    public bool IsWorkDomain { get; init; }
    public string DomainLabel => IsWorkDomain ? "职场档案" : "个人档案";
    public string FileName { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Observable, so the view can reflect a retry in progress for this file.
    /// </summary>
    [ObservableProperty] private bool _isRetrying;
}

public sealed partial class SourceMissingVM : ObservableObject
{
    public long FileId { get; init; }
    public bool IsWorkDomain { get; init; }
    public string DomainLabel => IsWorkDomain ? "职场档案" : "个人档案";
    public bool IsDeferred { get; init; }
    public string FileName { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string LastSeenText { get; init; } = "";
    public string RecordsText { get; init; } = "";
    /// <summary>
    /// Per-item busy flag, so one entry can be busy without blocking the others.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
}

/// <summary>身份种子编辑条：复选 + 候选（轻量文本）/ 周期锁定（「改」直改）。</summary>
public sealed partial class IdentityItemVM : ObservableObject
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string Value { get; init; }
    /// <summary>candidate / locked（被用户手动修改过的，写库会按 locked 处理）。</summary>
    public string Status { get; init; } = "candidate";
    public string SourceText { get; init; } = "";
    /// <summary>
    /// Identity entries start selected.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
}
