using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Ödeme — çok ödemeli bakiye ve bölünmüş hesap mantığı. Backend toplamı doğrular.</summary>
public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>Üye hesap kartı — bakiye/puan gösterimi.</summary>
    public string? MemberBalanceText => Member is null ? null :
        string.Format(Strings.Loy_Balance, Money.Format(Member.Balance, "TRY"));

    public string? MemberDetailText => Member is null ? null :
        string.Join(" · ", new[]
        {
            string.Format(Strings.Loy_Points, Member.Points.ToString("0.##", Money.Turkish)),
            Member.AvailableRewards > 0 ? string.Format(Strings.Loy_Rewards, Member.AvailableRewards) : null,
            Member.ApprovalThreshold > 0 ? string.Format(Strings.Loy_ApprovalThreshold,
                Money.Format(Member.ApprovalThreshold, "TRY")) : null
        }.Where(x => x is not null));

    [RelayCommand] private void ToggleEarn() => EarnExpanded = !EarnExpanded;

    public IReadOnlyList<int> SplitPresets => SalesMath.SplitPresets;

    public string SelectedItemsText
    {
        get
        {
            var selected = SelectableLines.Where(l => l.IsSelected).ToList();
            if (selected.Count == 0) return "Ödenecek ürünleri seçin";
            // A selected part's amount wins over the sum of the selected lines.
            var amount = SelectedPart?.Amount ?? selected.Sum(l => l.Line.TotalAmount);
            return $"Seçilen: {selected.Count} ürün · {Money.Format(amount, "TRY")}";
        }
    }

    public bool IsSplitByItems => Split == SplitKind.ByItems;

    /// <summary>Parça listesi hem eşit hem kişiye göre bölmede görünür — ikisi de "sıradaki
    /// parçayı öde" akışını paylaşır; hangisinin hesaplandığı "Böl" kartındaki etiketten anlaşılır.</summary>
    public bool ShowSplitParts => Split is SplitKind.Equal or SplitKind.ByGuests;

    /// <summary>Bağlantı kopmuşsa lokal ödeme + senkron uyarısı.</summary>
    public bool ShowOffline => !IsOnline && !IsCompleted;

    public string? CompletedButtonText =>
        AfterOrderNavigation.Resolve(Ctx.Session, Order?.Type, _quickSale) is null
            ? Strings.Common_Ok
            : "Yeni satış";

    [RelayCommand]
    private Task PayQuickCashAsync(decimal amount)
    {
        ChooseType(PaymentType.Cash);
        Keypad.SetValue(amount);
        return PayAsync();
    }

    [RelayCommand]
    private Task PayFullCardAsync()
    {
        ChooseType(PaymentType.CreditCard);
        Keypad.Clear();
        return PayAsync();
    }

    /// <summary>Kuyruktan seçimli ödeme: ödeme ekranına hiç uğramadan türü seçip tamamını öder.</summary>
    public async Task QuickPayAsync(PaymentType type)
    {
        // Quick pay is skipped when there is nothing to pay or the order is awaiting recovery or
        // already completed.
        if (Order is null || Balance <= 0 || NeedsRecovery || IsCompleted) return;
        ChooseType(type);
        Keypad.Clear();
        await PayAsync();
    }

    [RelayCommand]
    private async Task SetSplitPeopleAsync(int people)
    {
        // The count is clamped to 2–20; switching into equal mode rebuilds through SetSplitAsync,
        // otherwise the parts are rebuilt directly.
        SplitCount = Math.Clamp(people, 2, 20);
        if (Split != SplitKind.Equal) await SetSplitAsync(SplitKind.Equal);
        else BuildEqualParts();
    }

    [RelayCommand]
    private void SelectAllItems()
    {
        // Hepsi zaten seçiliyse seçimi kaldırır; değilse hepsini seçer.
        var allSelected = SelectableLines.All(l => l.IsSelected);
        // The flag stops each line's IsSelected handler from starting its own update; exactly one
        // update runs after the loop, and the task is kept so tests can await it.
        _bulkSelecting = true;
        foreach (var l in SelectableLines) l.IsSelected = !allSelected;
        _bulkSelecting = false;
        _itemSelection = UpdateItemSelectionAsync();
    }

    /// <summary>Testler için: seçim işlenmesini bekleyebilmek için son iş.</summary>
    internal Task? LastItemSelection => _itemSelection;

    /// <summary>XAML tetikleyicileri için seçili ödeme türü bayrakları.</summary>
    public bool IsCash => SelectedType == PaymentType.Cash;

    public bool IsCard => SelectedType == PaymentType.CreditCard;

    public bool IsMealCard => SelectedType == PaymentType.MealCard;

    public bool IsOnAccount => SelectedType == PaymentType.OnAccount;

    public bool IsAppBalance => SelectedType == PaymentType.AppBalance;

    /// <summary>Puan kazancı yalnız nakit/kart ödemede çalışır; diğer türlerde belirteç gösterilmez.</summary>
    public bool ShowEarn => LoyaltyAvailable && SelectedType is PaymentType.Cash or PaymentType.CreditCard;

    /// <summary>Bir bölme modu seçili mi.</summary>
    public bool IsSplitting => Split != SplitKind.None;

    /// <summary>Ödeme geri al — POS.Void izni.</summary>
    public bool CanVoidPayment => Ctx.Session.CanAttempt(Permission.OrderVoid);

    /// <summary>Ödeme al — POS.Pay izni; sekme modunda gövdedeki ödeme eylemleri bundan gizlenir.</summary>
    public bool CanTakePayment => Ctx.Session.CanAttempt(Permission.TakePayment);

    /// <summary>Tamamlanmış siparişi yeniden açma — POS.Reopen iznine bağlı.</summary>
    public bool CanReopen => Ctx.Session.CanAttempt(Permission.ReopenOrder);

    public override async Task OnNavigatedToAsync()
    {
        Ctx.Connection.PropertyChanged += OnConnectionChanged;
        _realtime.LoyaltyTransactionChanged += OnLoyaltyEvent;
        _realtime.FiscalRecoveryRequired += OnFiscalRecoveryEvent;
        _realtime.FiscalProgress += OnFiscalProgress;
        // Listeners are attached before the first order load so no connection, loyalty or fiscal
        // event is lost while the load runs; OnNavigatedFrom detaches the same four, and a missing
        // detach would keep this page alive and reacting after leaving.
        await RunAsync(async ct => Apply(await Ctx.Api.GetOrderAsync(_orderId, ct)));
        // Bölünmüş hesapta bazı parçalar zaten ödendi ve fişleri kesildi; kalan tutar için
        // ödeme türü seçilmeden ödeme alınmaz.
        if (Order is { Status: OrderStatus.Open or OrderStatus.PartiallyPaid, Balance: > 0 } o
            && o.Payments.Count(x => x is { IsVoided: false, OwnReceipt: true }) is var paidParts and > 0)
        {
            MethodChoiceRequired = true;
            Info = string.Create(Money.Turkish,
                $"Bu hesap bölündü: {paidParts} parça ödendi ve fişi kesildi. Kalan {Money.Format(o.Balance, "TRY")} için ödeme türünü seçin.");
        }
        // Order matters: pre-order warnings can replace the order, the deposit then works on that
        // current balance, and loyalty and e-invoice status come last because they only gate
        // choices on the already-applied order.
        await WarnPendingPreOrdersAsync();
        await ApplyDepositAsync();
        await RefreshLoyaltyStatusAsync();
        await RefreshEInvoiceStatusAsync();
    }

    /// <summary>Açık siparişte ödemeden önce bekleyen ön siparişler için uyarır; akış güncel bir
    /// sipariş döndürürse ekrana uygulanır.</summary>
    private async Task WarnPendingPreOrdersAsync()
    {
        if (_order is not { Status: OrderStatus.Open or OrderStatus.PartiallyPaid } order) return;
        await RunAsync(async ct =>
        {
            var cancelled = await ReservationFlows.WarnPendingBeforePaymentAsync(
                Ctx.Api, Ctx.Dialogs, Ctx.Approvals, order, ct);
            if (cancelled is not null) Apply(cancelled);
        });
    }

    /// <summary>Mali fiş bekleyen hesapta buton metni; kapora hesabın tamamını karşıladıysa "Fişi kes".</summary>
    public string RetryFiscalButtonText => !DepositCoversAll ? Strings.Pay_RetryFiscal : "Fişi kes";

    /// <summary>Siparişe bağlı kapora varsa hesaptan düşülür. Para burada alınmaz; mali akış aynen sürer.
    /// Hesabın tamamı kapora ile karşılandıysa ödeme gerekmez, yalnız mali fiş kalır.</summary>
    internal async Task ApplyDepositAsync()
    {
        var order = Order;
        // No deposit is applied to closed orders, fully paid orders or orders awaiting fiscal
        // recovery.
        if (order is not { Status: OrderStatus.Open or OrderStatus.PartiallyPaid }
            || order.Balance <= 0
            || order.FiscalRecoveryRequired) return;
        try
        {
            var result = await Ctx.Api.ApplyOrderDepositAsync(order.Id, PageToken);
            DepositWarning = null;
            // A null result or zero applied amount means no deposit was used; the warning is still
            // cleared first so an older failure text does not linger.
            if (result is null || result.AppliedNow <= 0) return;
            Apply(result.Order);
            Info = string.Format(Money.Turkish,
                "Kapora düşüldü: {0} (kalan kapora {1}).",
                Money.Format(result.AppliedNow, "TRY"),
                Money.Format(result.Remaining, "TRY"));
            // Balance reaching zero after the deposit leaves only the fiscal receipt, so the retry
            // button reads "Fişi kes".
            if (FiscalPending)
            {
                DepositCoversAll = true;
                FiscalPendingText = "Kapora hesabın tamamını karşıladı. Mali fişi kesmek için \"Fişi kes\"e basın.";
            }
        }
        catch (ApiException ex) when (ex.Code == "cash_session_required")
        {
            CashSessionNeeded = true;
            DepositWarning = "Kapora düşülemedi: kasa oturumu açık değil. Kasayı açın; kapora ödeme ekranında ön ödeme olarak düşülür.";
        }
        catch (ApiException ex) when (ex.IsEndpointMissing)
        {
            DepositWarning = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DepositWarning = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>e-Fatura bağlı değilse belge seçeneklerinin yanında gösterilen ipucu.</summary>
    public string? EInvoiceTip => !EInvoiceAvailable
        ? "e-Fatura henüz bağlı değil — Yönetim → Bağlantılar'dan kurulur"
        : null;

    /// <summary>e-Fatura yapılandırılmamışsa belge seçenekleri yalnız mali cihaz e-belge kesiyorsa açıktır.
    /// Sorgu başarısız olursa sessiz kalınır; önceki durum korunur.</summary>
    internal async Task RefreshEInvoiceStatusAsync()
    {
        try
        {
            var info = await Ctx.Api.GetServerInfoAsync(PageToken);
            // Unknown configuration (null) counts as available; only an explicit false disables
            // e-invoice, unless the fiscal device itself issues e-documents.
            EInvoiceAvailable = info.EInvoiceConfigured != false
                                || info.FiscalDeviceIssuesEDocument == true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        // Runs even when the query failed, using the last known availability.
        if (!EInvoiceAvailable && DocumentType != FiscalDocumentType.Receipt)
        {
            // e-Belge kesilemiyorsa hem tip hem alıcı sıfırlanır.
            DocumentType = FiscalDocumentType.Receipt;
            Buyer = null;
        }
    }

    public override void OnNavigatedFrom()
    {
        _display?.LeaveSales();
        Ctx.Connection.PropertyChanged -= OnConnectionChanged;
        _realtime.LoyaltyTransactionChanged -= OnLoyaltyEvent;
        _realtime.FiscalRecoveryRequired -= OnFiscalRecoveryEvent;
        _realtime.FiscalProgress -= OnFiscalProgress;
        _loyaltyWait?.Cancel();
        _okcTicker?.Cancel();
        base.OnNavigatedFrom();
    }

    private void OnConnectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(ShowOffline));
        Recalc();
    }

    internal async Task RefreshLoyaltyStatusAsync()
    {
        try
        {
            var st = await Ctx.Api.GetLoyaltyStatusAsync(PageToken);
            LoyaltyStatus = st;
            // Every status flag must be true; any failure makes the module unavailable rather than
            // keeping an old status.
            LoyaltyAvailable = st.Enabled && st.Licensed && st.Configured && st.Online;
        }
        catch (Exception)
        {
            LoyaltyStatus = null;
            LoyaltyAvailable = false;
        }
        // Modül kullanılamıyorsa uygulama bakiyesi seçimi nakde döner.
        if (!LoyaltyAvailable && IsAppBalance) SelectedType = PaymentType.Cash;
    }

    protected override async Task OnConcurrencyConflictAsync()
    {
        try { Apply(await Ctx.Api.GetOrderAsync(_orderId, PageToken)); } catch (Exception) { }
    }

    internal void Apply(OrderDto order)
    {
        Order = order;
        Total = order.TotalAmount;
        Paid = order.PaidAmount;
        Balance = order.Balance;
        TaxTotal = order.TaxBreakdown?.Sum(t => t.TaxAmount) ?? 0;
        Payments.Clear();
        foreach (var p in order.Payments) Payments.Add(p);
        FiscalRecoveryText = order.FiscalRecoveryRequired
            ? string.Format(Strings.Pay_FiscalRecovery, order.FiscalRecoveryNote ?? "-")
            : null;
        // Ödeme tamamlandı ama fiş yazıcıya gitmedi — aynı "fişi kes" eylemi tekrar dener.
        FiscalPending = !order.FiscalRecoveryRequired && order.Balance == 0 && order.TotalAmount > 0
                        && order.Status is OrderStatus.Open or OrderStatus.PartiallyPaid;
        // Sunucunun belge uyarısı kasiyere gösterilir.
        DocumentWarning = order.DocumentWarning;
        // Kullanıcının tip seçimi (kasiyer fatura seçtikten sonra sunucu henüz etiketlemeden
        // yenileme gelirse) sunucudaki eski değerin üzerine yazmaz.
        if (_documentChoice is { } chosen && (chosen.OrderId != order.Id || chosen.Type != order.DocumentType))
            _documentChoice = null;
        // The server label is copied only when no local choice is pending, the screen still shows
        // None and no buyer was entered, so a refresh never overrides a document the cashier
        // picked.
        if (_documentChoice is null && order.DocumentType != FiscalDocumentType.Receipt
            && DocumentType == FiscalDocumentType.Receipt && Buyer is null)
            DocumentType = order.DocumentType; // akışla gelen müşteri etiketi (kurye/e-ticaret/yemek)
        SelectableLines.Clear();
        foreach (var line in order.Lines.Where(l => l.Status != LineStatus.Voided && !l.IsSettled
                                                    && l.TotalAmount > 0))
        {
            var selectable = new SelectableLineViewModel(line);
            // Each line gets a fresh handler; the old line objects are dropped by Clear, so a
            // refresh never leaves two handlers firing for one line.
            selectable.PropertyChanged += (_, e) =>
            {
                // Toplu seçim/temizlikte tek tek hesap yerine bir kez çalışır.
                if (e.PropertyName == nameof(SelectableLineViewModel.IsSelected) && !_bulkSelecting)
                    _itemSelection = UpdateItemSelectionAsync();
            };
            SelectableLines.Add(selectable);
        }
        RefreshLineRows(order);
        Recalc();
    }

    /// <summary>Ödenecek olan: seçili/sıradaki parça; parçalama yoksa kalan bakiye.</summary>
    internal SplitPartViewModel? CurrentPart =>
        SelectedPart is { IsPaid: false } s ? s
        : ShowSplitParts ? SplitParts.FirstOrDefault(x => !x.IsPaid)
        : null;

    /// <summary>
    /// The part amount is capped by the balance, so a part computed before a partial payment never
    /// asks for more than is left; for example a 300 part with 250 balance gives 250.
    /// </summary>
    public decimal Due => CurrentPart is { } part ? Math.Min(part.Amount, Balance) : Balance;

    public string ExactAmountText => CurrentPart is null ? Strings.Pay_SetExact : "Tam tutar (bu parça)";

    internal void Recalc()
    {
        var due = Due;
        // Suggestions are rebuilt only when the due amount changes (or on first use), so repeated
        // Recalc calls keep the same list instance.
        if (QuickCash.Count == 0 || due != _quickCashFor)
        {
            QuickCash = PaymentMath.QuickCashSuggestions(due);
            _quickCashFor = due;
        }
        OnPropertyChanged(nameof(ExactAmountText));
        // An empty keypad means "pay exactly the due amount", which is why SetExact and the
        // full-card path just clear the keypad.
        AmountToPay = Keypad.Value ?? due;
        Change = IsCash ? PaymentMath.Change(due, AmountToPay) : 0;
        var result = PaymentMath.Validate(SelectedType, AmountToPay, due,
            SelectedMealCard, SelectedCustomer?.Id, QrToken);
        ValidationMessage = result switch
        {
            PaymentValidation.Ok =>
                IsAppBalance && Member is not null && Member.Balance < AmountToPay
                    ? Strings.Loy_InsufficientBalance
                    : null,
            PaymentValidation.ExceedsBalance => Strings.Pay_ExceedsBalance,
            PaymentValidation.AmountRequired => Strings.Pay_AmountRequired,
            PaymentValidation.NothingToPay => Strings.Pay_NothingToPay,
            PaymentValidation.MealCardBrandRequired => Strings.Pay_MealCardRequired,
            PaymentValidation.CustomerRequired => Strings.Pay_CustomerRequired,
            PaymentValidation.QrTokenRequired => Strings.Pay_QrRequired,
            _ => null
        };
        // Invoice documents need buyer data even when the amount is valid; this check runs only
        // after the amount passed, so the amount error wins when both apply.
        if (result is PaymentValidation.Ok && IsInvoice && Buyer is null)
            ValidationMessage = Strings.Doc_TaxIdRequired;
        // Only fills in when nothing else is wrong and money is still owed, so after split parts
        // were paid the cashier must pick a type before paying the rest.
        if (MethodChoiceRequired && Balance > 0 && ValidationMessage is null)
            ValidationMessage = "Kalan tutar için ödeme türünü seçin (Nakit, Kart, Yemek kartı…).";
        // Paying requires a valid amount, no message, an open non-completed order without pending
        // loyalty or fiscal recovery, a live connection, the Pay permission and, for app balance,
        // an available loyalty module.
        CanPay = result == PaymentValidation.Ok && ValidationMessage is null
                 && !IsCompleted && !LoyaltyPending && !NeedsRecovery && Ctx.Connection.IsOnline
                 && CanTakePayment && (!IsAppBalance || LoyaltyAvailable);
        // Müşteri ekranı ödenecek tutarı gösterir.
        if (_display is not null)
        {
            // Ödeme bittiyse müşteri ekranı "Teşekkürler" aşamasına geçer ve orada kalır;
            // aksi halde güncel tutarlar her Recalc'ta yeniden gösterilir.
            if (IsCompleted)
            {
                // ShowThanks is called once; later Recalc calls while completed leave the thanks
                // screen as it is instead of redrawing it.
                if (_display.Current.Mode != Services.CustomerDisplay.CustomerDisplayMode.Thanks)
                    _display.ShowThanks();
            }
            else
            {
                _display.ShowPayment(due, SelectedType, AmountToPay, Change, Total);
            }
        }
    }

    /// <summary>Uygulama bakiyesinin neden kullanılamadığı: modül yok, bağlantı kurulmamış ya da çevrimdışı.</summary>
    private enum LockedReason { Module, NotConnected, Offline }

    /// <summary>
    /// An unlicensed or unknown status reads as a module problem; a licensed one that is disabled
    /// or unconfigured is not connected; otherwise the cause is taken as being offline.
    /// </summary>
    private LockedReason Reason => LoyaltyStatus is not { Licensed: true } ? LockedReason.Module
        : LoyaltyStatus is { Enabled: false } or { Configured: false } ? LockedReason.NotConnected
        : LockedReason.Offline;

    public string LockedCaption => Reason switch
    {
        LockedReason.NotConnected => AppBalanceNotConnectedCaption,
        LockedReason.Offline => AppBalanceOfflineCaption,
        _ => AppBalanceLockedCaption
    };

    public string LockedBody => Reason switch
    {
        LockedReason.NotConnected => AppBalanceNotConnectedBody,
        LockedReason.Offline => AppBalanceOfflineBody,
        _ => AppBalanceLockedBody
    };

    [RelayCommand]
    private async Task AppBalanceLockedAsync()
    {
        var reason = Reason;
        // "Kapat" butonu yalnız gerçek bir hedefi varken gösterilir — çevrimdışıyken yapılacak bir
        // şey yok; tek seçenek başka ödeme yöntemine geçmek.
        var canOpen = Ctx.Session.Has(Permission.OpenShift) && reason != LockedReason.Offline;
        // Without a target the dialog has only "Tamam", and the method returns whatever the
        // answer.
        if (!await Ctx.Dialogs.ConfirmAsync(AppBalanceLockedTitle, LockedBody,
                canOpen ? (reason == LockedReason.Module ? "Modüllere git" : "Bağlantılara git") : "Tamam",
                canOpen ? "Kapat" : null) || !canOpen)
            return;
        if (reason == LockedReason.Module) await Ctx.Navigator.ToAdminSectionAsync<ModulesAdminSection>();
        else await Ctx.Navigator.ToAdminSectionAsync<ConnectionsAdminSection>();
    }

    private void ChooseType(PaymentType type)
    {
        SelectedType = type;
        // Tür seçildi; kalan tutar için tür seçme zorunluluğu kalkar.
        MethodChoiceRequired = false;
    }

    [RelayCommand]
    private void SelectType(PaymentType type)
    {
        if (type == PaymentType.AppBalance && !LoyaltyAvailable) return; // modül kapalıysa seçilmez
        ChooseType(type);
    }

    [RelayCommand] private void SelectMealCard(MealCardType card) => SelectedMealCard = card;

    [RelayCommand] private void AddBanknote(decimal note) { ChooseType(PaymentType.Cash); Keypad.SetValue((Keypad.Value ?? 0) + note); }

    [RelayCommand] private void SetQuickCash(decimal amount) { ChooseType(PaymentType.Cash); Keypad.SetValue(amount); }

    [RelayCommand] private void SetExact() => Keypad.Clear();

    /// <summary>Belge türü seçimi; fatura türlerinde alıcı bilgisi sorulur.</summary>
    [RelayCommand]
    private async Task SetDocumentAsync(FiscalDocumentType type)
    {
        // The rejected choice is undone by re-raising DocumentType so the bound toggle snaps back
        // to the stored value.
        if (type != FiscalDocumentType.Receipt && !EInvoiceAvailable)
        {
            // Seçim reddedildi; seçili buton eski değere döner.
            OnPropertyChanged(nameof(DocumentType));
            return;
        }

        if (type == FiscalDocumentType.Receipt)
        {
            DocumentType = type;
            Buyer = null;
            RememberDocumentChoice();
            return;
        }

        var buyer = await Ctx.Dialogs.AskBuyerAsync(type, Buyer);
        if (buyer is null)
        {
            // Vazgeçildi: önceden alıcı yoksa standart belgeye dönülür, varsa tip aynen kalır.
            if (Buyer is null) DocumentType = FiscalDocumentType.Receipt;
            OnPropertyChanged(nameof(DocumentType));
            return;
        }
        // The buyer record carries the chosen type, so DocumentForRequest sends one consistent
        // request.
        Buyer = buyer with { DocumentType = type };
        DocumentType = type;
        RememberDocumentChoice();
    }

    /// <summary>Sunucuya gönderilecek belge isteği; fatura seçili değilse siparişte akıştan gelen
    /// (kurye/e-ticaret/yemek) etiket kaldırılır.</summary>
    internal FiscalDocumentRequest? DocumentForRequest()
    {
        // Without an invoice, an explicit None is sent only when the order carries a flow label
        // that has to be removed; otherwise no document request is sent.
        if (!IsInvoice || Buyer is null)
            return Order is { DocumentType: not FiscalDocumentType.Receipt }
                ? new FiscalDocumentRequest { DocumentType = FiscalDocumentType.Receipt } // akıştan gelen etiket kaldırılır
                : null;
        return Buyer with { DocumentType = DocumentType };
    }

    [RelayCommand]
    private async Task PickCustomerAsync()
    {
        var picked = await Ctx.Dialogs.PickAccountCustomerAsync();
        if (picked is not null) SelectedCustomer = picked;
    }

    // Split değişikliğinin tetiklediği yeniden kurma bastırılır; bölme burada bir kez yeniden kurulur.
    [RelayCommand]
    private Task SetSplitAsync(SplitKind kind)
    {
        // Setting Split would trigger a rebuild through its change handler; suppressing it here
        // keeps the rebuild to one awaited call.
        _suppressSplitRebuild = true;
        Split = kind;
        _suppressSplitRebuild = false;
        return RebuildSplitAsync();
    }

    private async Task RebuildSplitAsync()
    {
        SplitParts.Clear();
        SelectedPart = null;
        // Item selections from a previous split mode are cleared so they do not count in the new
        // mode.
        foreach (var l in SelectableLines) l.IsSelected = false;
        if (Split == SplitKind.Equal) BuildEqualParts();
        else if (Split == SplitKind.ByGuests) await LoadGuestPartsAsync();
        Recalc();
    }

    [RelayCommand]
    private void ChangeSplitCount(string delta)
    {
        // The delta is parsed as an invariant integer such as "+1" or "-1"; the result stays
        // between 2 and 20, so 20 plus 1 stays 20.
        SplitCount = Math.Clamp(SplitCount + int.Parse(delta, System.Globalization.CultureInfo.InvariantCulture), 2, 20);
        if (Split == SplitKind.Equal) BuildEqualParts();
    }
}
