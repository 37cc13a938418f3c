using System.Collections.ObjectModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Realtime;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Ödeme akışının gönderim, mali fiş ve bölme parçaları kısmı.</summary>
public sealed partial class PaymentViewModel
{
    public PaymentViewModel(PageContext ctx, IRealtimeService realtime, IMenuService menu,
        ILicenseState? license = null, ICustomerDisplayFeed? display = null) : base(ctx)
    {
        _realtime = realtime;
        _menu = menu;
        _license = license;
        _display = display;
        MealCards = Enum.GetValues<MealCardType>();
        Keypad = new KeypadModel();
        Keypad.PropertyChanged += OnLinePropertyChanged;
        Keypad.Submitted += OnPayRequested;
        Payments = new ObservableCollection<PaymentDto>();
        SplitParts = new ObservableCollection<SplitPartViewModel>();
        SelectableLines = new ObservableCollection<SelectableLineViewModel>();
        if (_license is not null) _license.PropertyChanged += OnLinkPropertyChanged;
    }

    /// <summary>Ödemeyi sunucuya gönderir; kartlı ödemede yazarkasa beklemesini gösterir.</summary>
    private async Task SubmitPaymentAsync(Guid orderId, AddPaymentRequest request, IdempotencyToken idem,
        SplitPartViewModel? part, bool splitPart, bool viaDevice, CancellationToken ct)
    {
        _paying = true;
        if (viaDevice) StartOkcWait(cardWait: true);
        PaymentResponse response;
        try
        {
            response = await SendOnceAsync(idem, t => Ctx.Api.AddPaymentAsync(orderId, request, null, t, ct));
        }
        catch (ApiException ex) when (ex.Code == "cash_session_required")
        {
            CashSessionNeeded = true;
            return;
        }
        finally
        {
            if (viaDevice) StopOkcWait();
            _paying = false;
            _lastPayFinishedAt = Environment.TickCount64;
            _lastPaySignature = request.Type;
        }

        LastChange = response.CashToReturn > 0 ? response.CashToReturn : Change;
        if (splitPart && part is not null) part.IsPaid = true;
        Apply(response.Order);
        Keypad.Clear();
        MethodChoiceRequired = false;

        if (response.FiscalErrorCode is not null || response.FiscalErrorMessage is not null)
        {
            var message = response.FiscalErrorMessage ?? response.FiscalErrorCode!;
            if (message == PavoTexts.CardDeclinedLine || response.FiscalErrorCode == "card_declined")
            {
                CardDeclinedText = PavoTexts.CardDeclinedLine;
                return;
            }
            if (response.FiscalErrorCode == "open_receipt" || PavoTexts.IsPendingSale(message))
            {
                await HandleOpenReceiptAsync(message);
                return;
            }
            FiscalSetupNeeded = response.FiscalErrorCode == "fiscal_not_configured";
            FiscalPendingText = message;
            return;
        }

        if (response.Order.Status == OrderStatus.Closed && !response.Order.FiscalRecoveryRequired)
        {
            await CompleteAsync(response.Order);
            return;
        }
        // Bölünmüş hesapta sıradaki ödenmemiş parça seçilir.
        if (ShowSplitParts) SelectedPart = SplitParts.FirstOrDefault(p => !p.IsPaid);
        Recalc();
    }

    /// <summary>Ödemesi tamamlanan adisyon: tamamlandı ekranı, puan kazancı.</summary>
    private async Task CompleteAsync(OrderDto order)
    {
        StopOkcWait();
        FiscalPending = false;
        FiscalPendingText = null;
        FiscalReceiptNo = order.FiscalReceiptNo;
        IsCompleted = true;
        await EarnPointsIfAskedAsync(order.Id);
        Recalc();
    }

    [RelayCommand]
    private Task FinishAsync() =>
        Ctx.Navigator.ToAfterOrderAsync(Ctx.Session, Order?.Type, _quickSale);

    [RelayCommand]
    private Task BackAsync()
    {
        // Tamamlanmış ya da kapanmış adisyonda siparişe dönülecek bir şey yoktur.
        if (IsCompleted || Order is not { Status: OrderStatus.Open or OrderStatus.PartiallyPaid } order)
            return Ctx.Navigator.ToFloorAsync();
        return Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = order.Id,
            Type = order.Type,
            TableId = order.TableId,
            TableName = order.TableName,
            QuickSale = _quickSale,
        });
    }

    [RelayCommand]
    private Task PayExactCashAsync()
    {
        ChooseType(PaymentType.Cash);
        Keypad.Clear();
        return PayAsync();
    }

    /// <summary>Ödemesi alınmış ama fişi kesilmemiş adisyonu yazarkasaya yeniden gönderir.</summary>
    [RelayCommand]
    private async Task RetryFiscalAsync()
    {
        if (Order is not { } order) return;
        var orderId = order.Id;
        var idem = IdempotencyToken.New();
        CloseOrderOutcome? outcome = null;
        StartOkcWait(cardWait: false);
        try
        {
            await RunAsync(async ct => outcome = await Ctx.Api.CloseOrderWithJobAsync(orderId, idem, ct),
                Strings.Okc_WaitReceipt);
        }
        finally
        {
            StopOkcWait();
        }
        if (outcome is null) return;
        Apply(outcome.Order);
        DepositCoversAll = false;
        if (outcome.Order.Status == OrderStatus.Closed && !outcome.Order.FiscalRecoveryRequired)
            await CompleteAsync(outcome.Order);
        else if (outcome.IsPending)
            FiscalPendingText = outcome.Job?.Phase;
    }

    /// <summary>Yazarkasada açık kalan fişi sunucu üzerinden kapatır ya da iptal eder (yetkili onayıyla).</summary>
    private async Task<bool> ResolveOpenReceiptOnServerAsync(ResolveOpenReceiptRequest request, CancellationToken ct)
    {
        var result = await Ctx.Approvals.RunAsync(Permission.RefundPayment, Strings.OpenReceipt_Title,
            pin => Ctx.Api.ResolveOpenReceiptAsync(request, pin, ct));
        if (!result.Completed || result.Value is null) return false;
        Info = result.Value.Message;
        if (Order is { } order) Apply(await Ctx.Api.GetOrderAsync(order.Id, ct));
        return true;
    }

    private void OnFiscalProgress(object? sender, FiscalProgressEvent e)
    {
        if (e.OrderId != _orderId) return;
        OkcPhaseText = e.Phase;
        OkcElapsedSeconds = e.ElapsedSeconds;
        if (e.ExpectedMaxSeconds > 0) OkcMaxSeconds = e.ExpectedMaxSeconds;
    }

    private void OnFiscalRecoveryEvent(object? sender, FiscalRecoveryEvent e)
    {
        if (e.OrderId != _orderId) return;
        _ = RunAsync(async ct => Apply(await Ctx.Api.GetOrderAsync(_orderId, ct)));
    }

    private void StartOkcWait(bool cardWait)
    {
        _okcTicker?.Cancel();
        var cts = _okcTicker = CancellationTokenSource.CreateLinkedTokenSource(PageToken);
        _okcCardWait = cardWait;
        _okcAbortNote = null;
        OkcElapsedSeconds = 0;
        OkcPhaseText = cardWait ? Strings.Okc_WaitCard : Strings.Okc_WaitReceipt;
        OkcWaiting = true;
        _ = TickOkcAsync(cts.Token);
    }

    private async Task TickOkcAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                OkcElapsedSeconds++;
            }
        }
        catch (OperationCanceledException) { }
    }

    private void StopOkcWait()
    {
        _okcTicker?.Cancel();
        _okcTicker = null;
        _okcCardWait = false;
        OkcWaiting = false;
    }

    /// <summary>Eşit bölme: kalan bakiye kişi sayısına kuruşu kuruşuna bölünür, artık son parçaya yazılır.</summary>
    private void BuildEqualParts()
    {
        SplitParts.Clear();
        SelectedPart = null;
        var count = Math.Max(2, SplitCount);
        var share = Math.Floor(Balance / count * 100m) / 100m;
        for (var i = 1; i <= count; i++)
        {
            var amount = i < count ? share : Balance - share * (count - 1);
            SplitParts.Add(new SplitPartViewModel(i, string.Format(Money.Turkish, "{0}. kişi", i), amount, []));
        }
        SelectedPart = SplitParts.FirstOrDefault();
        Recalc();
    }

    /// <summary>Kişiye göre bölme: satırların misafir numarasına göre sunucu parçaları.</summary>
    private async Task LoadGuestPartsAsync()
    {
        if (Order is not { } order) return;
        SplitPreviewResponse? preview = null;
        if (!await RunAsync(async ct => preview = await Ctx.Api.SplitPreviewAsync(order.Id,
                new SplitPreviewRequest { Mode = SplitMode.ByGuests }, ct)) || preview is null) return;
        SplitParts.Clear();
        foreach (var p in preview.Parts)
            SplitParts.Add(new SplitPartViewModel(p.No, p.Label ?? string.Format(Money.Turkish, "{0}. kişi", p.No), p.Amount, p.Lines));
        SelectedPart = SplitParts.FirstOrDefault();
    }

    /// <summary>Ürüne göre bölme: işaretli satırların tutarını sunucu hesaplar; yalnız son seçim sonucu uygulanır.</summary>
    private async Task UpdateItemSelectionAsync()
    {
        int version;
        lock (_itemSelectionGate) version = ++_itemSelectionVersion;
        var selected = SelectableLines.Where(l => l.IsSelected)
            .Select(l => new LineSelectionDto { LineId = l.Line.Id })
            .ToList();
        SplitPartViewModel? part = null;
        if (selected.Count > 0 && Order is { } order)
        {
            try
            {
                var preview = await Ctx.Api.SplitPreviewAsync(order.Id, new SplitPreviewRequest
                {
                    Mode = SplitMode.ByItems,
                    ItemGroups = [selected],
                }, PageToken);
                if (preview.Parts.FirstOrDefault() is { } p)
                    part = new SplitPartViewModel(p.No, "Seçilen ürünler", p.Amount, p.Lines);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Info = ErrorTranslator.Translate(ex);
            }
        }
        lock (_itemSelectionGate)
        {
            if (version != _itemSelectionVersion) return;
        }
        SelectedPart = part;
        OnPropertyChanged(nameof(SelectedItemsText));
        Recalc();
    }
}
