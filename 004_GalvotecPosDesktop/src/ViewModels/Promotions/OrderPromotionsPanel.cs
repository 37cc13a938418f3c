/*
 * Shows the server promotion engine's result for one order as bindable collections and properties,
 * and sends the user's promotion actions back to the server. LoadAsync fetches the result, and
 * every command goes through RunAsync, calls one API method and passes the returned result to
 * Apply. Apply rebuilds every collection, copies the scalar state, raises OrderUpdated when the
 * result includes an order, and refreshes the computed flags. OrderId is the shared state:
 * commands do nothing until LoadAsync or Apply has set it. IsBusy keeps a second command from
 * starting while one is still running.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>
/// Merkezi kampanya motorunun masaüstü paneli: uygulanan ve baskılanan kampanyalar, ipuçları, hediye
/// önerileri, kupon, personel indirimi ve sadakat üyesi. Kurallar sunucudadır; bu sınıf motorun
/// SONUCUNU çizer, burada kural hesabı yapılmaz.
/// </summary>
public sealed partial class OrderPromotionsPanel : ObservableObject
{
    /// <summary>
    /// Supplies the session permissions, API client, dialogs, PIN approvals and error handler used
    /// by the commands.
    /// </summary>
    private readonly PageContext _ctx;
    /// <summary>
    /// Optional. When it is null or has no current device, SetStaffAsync cannot load the staff
    /// list.
    /// </summary>
    private readonly IDeviceCredentialStore? _devices;

    public OrderPromotionsPanel(PageContext ctx, IDeviceCredentialStore? devices = null) { _ctx = ctx; _devices = devices; }

    /// <summary>Kampanya sonucu siparişi değiştirdiğinde yayımlanır (sipariş ekranı bunu dinler).</summary>
    public event Action<OrderDto>? OrderUpdated;

    /// <summary>
    /// Display rows that Apply builds from the engine's applied promotions, with the amount and
    /// line summary already formatted.
    /// </summary>
    public ObservableCollection<AppliedPromotionRow> Applied { get; } = new();
    public ObservableCollection<SuppressedPromotionDto> Suppressed { get; } = new();
    public ObservableCollection<PromotionHintDto> Hints { get; } = new();
    public ObservableCollection<GiftSuggestionDto> GiftSuggestions { get; } = new();
    /// <summary>Sepetteki hangi kalem kampanya satırı (masa kartında ilân amaçlı, hesap değil).</summary>
    public ObservableCollection<LinePromotionBadge> LineBadges { get; } = new();

    /// <summary>
    /// Set by LoadAsync before the request, so the id is kept even when the module is disabled.
    /// RunAsync ignores every command while it is null.
    /// </summary>
    [ObservableProperty] private Guid? _orderId;
    /// <summary>Kupon kodu giriş kutusu (okutma/elle).</summary>
    [ObservableProperty] private string? _couponInput;
    /// <summary>
    /// The coupon the server reports on the order. It is separate from CouponInput, which holds
    /// only what the user typed.
    /// </summary>
    [ObservableProperty] private string? _couponCode;
    [ObservableProperty] private string? _staffName;
    [ObservableProperty] private string? _memberRef;
    /// <summary>Toplam kampanya indirimi, "Kampanya indirimi" etiketiyle gösterilir.</summary>
    [ObservableProperty] private string _totalDiscountText = string.Empty;
    /// <summary>
    /// Raw total. TotalDiscountText stays empty unless this is above zero.
    /// </summary>
    [ObservableProperty] private decimal _totalDiscount;
    /// <summary>Kampanyalar sunucuda dondurulmuşsa düzenleme kapalıdır.</summary>
    [ObservableProperty] private bool _frozen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _message;
    /// <summary>Kampanya modülü kapalıyken sipariş ekranı boş kampanya paneli çizmez — sipariş akışı
    /// kampanya yokmuş gibi sürer.</summary>
    [ObservableProperty] private bool _isUnavailable;

    /// <summary>
    /// These computed flags are not raised when the collections or properties change. RaiseAll
    /// notifies them after Apply and Clear.
    /// </summary>
    public bool HasPromotions => Applied.Count > 0;
    public bool HasSuppressed => Suppressed.Count > 0;
    public bool HasHints => Hints.Count > 0;
    public bool HasCoupon => CouponCode is not null;
    public bool HasStaff => StaffName is not null;
    public bool HasMember => MemberRef is not null;

    /// <summary>Çıkarmak: açık iznin yetkilisinin PIN'i istenir (sunucu tekrar doğrular).</summary>
    public bool CanRemove => !Frozen && _ctx.Session.CanAttempt(Permission.ApplyDiscount);
    /// <summary>Personel satırını koyar/kaldırır.</summary>
    public bool CanStaffDiscount => !Frozen && _ctx.Session.CanAttempt(Permission.ApplyDiscount);
    /// <summary>Dondurulmuş kampanyaları yeniden hesapla — ayrı izin gerekir.</summary>
    public bool CanRecalculate => _ctx.Session.Has(Permission.ApplyDiscount);
    /// <summary>Kupon uygulamak/kaldırmak.</summary>
    public bool CanEditCoupon => !Frozen && _ctx.Session.CanAttempt(Permission.ApplyDiscount);

    /// <summary>Sipariş düzenleyiciden: bu kalemin kampanya badge'i (masa kartında ilân).</summary>
    public LinePromotionBadge? BadgeFor(Guid lineId) => LineBadges.FirstOrDefault(b => b.LineId == lineId);

    public async Task LoadAsync(Guid orderId, CancellationToken ct = default)
    {
        // Stored before the call, so later commands target this order even if the load fails.
        OrderId = orderId;
        try
        {
            // Apply also raises OrderUpdated when the result includes the order.
            Apply(await _ctx.Api.GetOrderPromotionsAsync(orderId, ct));
            IsUnavailable = false;
        }
        catch (ApiException ex) when (ex.Code == "license_module_disabled")
        {
            // Modül kapalı: panel boş — sipariş ekranı kampanya yokmuş gibi çalışmayı sürdürür.
            Clear();
            // Only the disabled-module code is caught here. Every other API error reaches the
            // caller.
            IsUnavailable = true;
        }
    }

    /// <summary>
    /// Resets the displayed result but keeps OrderId, CouponInput, Message and IsBusy. It does not
    /// raise OrderUpdated.
    /// </summary>
    public void Clear()
    {
        Applied.Clear(); Suppressed.Clear(); Hints.Clear(); GiftSuggestions.Clear(); LineBadges.Clear();
        CouponCode = null; StaffName = null; MemberRef = null;
        TotalDiscount = 0; TotalDiscountText = string.Empty;
        Frozen = false;
        RaiseAll();
    }

    /// <summary>Motor sonucunu çiz.</summary>
    internal void Apply(OrderPromotionsDto dto)
    {
        // Takes the order id from the server's result, overwriting the one passed to LoadAsync.
        OrderId = dto.OrderId;

        Applied.Clear();
        foreach (var a in dto.Applied)
        {
            // Basket promotions get fixed text. Other promotions list only lines with a discount
            // or a gift, and gift lines show the gift quantity. Example: line A with quantity 2
            // and amount 5, line B with gift 1, and line C with amount 0 give "A ×2, B ×1 HEDİYE".
            // With the "0.##" format, 1.5 prints as "1.5".
            var lines = a.Level == PromotionLevel.Basket
                ? "Sepet indirimi (fişte ara toplam indirimi)"
                : string.Join(", ", a.Lines.Where(l => l.Amount > 0 || l.GiftQuantity > 0)
                                           .Select(l => l.GiftQuantity > 0
                                               ? $"{l.ProductName} ×{l.GiftQuantity:0.##} HEDİYE"
                                               : $"{l.ProductName} ×{l.Quantity:0.##}"));
            // HasGift checks all lines, not just the listed ones. CouponCode is carried over so
            // ApplyCouponAsync can tell whether the coupon actually produced a discount.
            Applied.Add(new AppliedPromotionRow(a.PromotionId, a.Name, a.Label, a.Kind, a.Level,
                a.Amount, a.Applications, "−" + Money.Format(a.Amount), lines,
                IsBasket: a.Level == PromotionLevel.Basket,
                HasGift: a.Lines.Any(l => l.GiftQuantity > 0),
                CouponCode: a.CouponCode));
        }

        Suppressed.Clear();
        // Suppressed promotions, hints and gift suggestions are copied exactly as the server sends
        // them.
        foreach (var s in dto.Suppressed) Suppressed.Add(s);

        Hints.Clear();
        foreach (var h in dto.Hints) Hints.Add(h);

        GiftSuggestions.Clear();
        foreach (var g in dto.GiftSuggestions) GiftSuggestions.Add(g);

        LineBadges.Clear();
        // One badge per engine line, keyed by LineId for BadgeFor. A gift line gets the gift
        // prefix instead of the promotion prefix.
        foreach (var l in dto.Lines)
            LineBadges.Add(new LinePromotionBadge(l.LineId,
                l.GiftQuantity > 0 ? "HEDİYE · " + l.Label : "Kampanya: " + l.Label,
                l.Amount, IsGift: l.GiftQuantity > 0, AddedByPromotion: l.AddedByPromotion));

        CouponCode = dto.CouponCode;
        StaffName = dto.StaffUserName;
        MemberRef = dto.LoyaltyMemberRef;
        TotalDiscount = dto.TotalDiscount;
        // Example: a total of 12.5 gives "Kampanya indirimi: −" followed by Money.Format(12.5). A
        // total of zero gives an empty string.
        TotalDiscountText = dto.TotalDiscount > 0 ? "Kampanya indirimi: −" + Money.Format(dto.TotalDiscount) : string.Empty;
        Frozen = dto.Frozen;

        // Kampanya sonucu siparişi de değiştirdi (satır miktarı/indirimi, ödenecek tutar): Submit'e bildir.
        var order = dto.Order;
        // Raised after all panel state is updated but before the flag notifications.
        if (order is not null) OrderUpdated?.Invoke(order);

        RaiseAll();
    }

    /// <summary>
    /// The Has* and Can* properties are computed from other state, so binding targets only refresh
    /// when these notifications are raised explicitly.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(HasPromotions));
        OnPropertyChanged(nameof(HasSuppressed));
        OnPropertyChanged(nameof(HasHints));
        OnPropertyChanged(nameof(HasCoupon));
        OnPropertyChanged(nameof(HasStaff));
        OnPropertyChanged(nameof(HasMember));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanStaffDiscount));
        OnPropertyChanged(nameof(CanEditCoupon));
    }

    /// <summary>Kampanya komutları İŞLERKEN tekrar basılamaz.</summary>
    private async Task RunAsync(Func<Guid, Task> action)
    {
        // The id is captured once, so the action uses the order that was current when the command
        // started.
        if (OrderId is not { } id || IsBusy) return;
        IsBusy = true;
        Message = null;
        try
        {
            await action(id);
        }
        catch (ApiException ex) when (ex.Code is "promotion_coupon_invalid" or "promotion_coupon_used" or "promotion_frozen")
        {
            // These coupon and frozen errors are shown inline. Any other failure goes to the
            // shared error handler.
            Message = ex.Message;
        }
        catch (Exception ex)
        {
            await _ctx.Errors.HandleAsync(ex, "Kampanya");
        }
        finally
        {
            // Runs after success or failure, so commands are never left locked.
            IsBusy = false;
        }
    }

    /// <summary>Kupon ekle (okutma/elle). Geçersiz kupon sunucu tarafından reddedilir. Henüz koşulu
    /// tutmayan ama geçerli kupon HATA DEĞİL: adisyona eklenir, koşul sağlanınca uygulanır.</summary>
    [RelayCommand]
    private Task ApplyCouponAsync() => RunAsync(async id =>
    {
        var code = CouponInput?.Trim();
        // Text made only of spaces trims to empty and gets the prompt instead of a server call.
        if (string.IsNullOrEmpty(code)) { Message = "Kupon kodunu yazın ya da okutun."; return; }
        var result = await _ctx.Api.SetOrderCouponAsync(id, code);
        Apply(result);
        // Cleared only after success. A rejected code stays in the box so it can be corrected.
        CouponInput = null;
        // If no applied row carries a coupon code, the coupon was accepted but its condition is
        // not met yet.
        Message = Applied.Any(a => a.CouponCode is not null) ? "Kupon uygulandı." : "Kupon adisyona eklendi; koşul sağlanınca indirim uygulanır.";
    });

    [RelayCommand]
    private Task RemoveCouponAsync() => RunAsync(async id =>
    {
        var result = await _ctx.Api.RemoveOrderCouponAsync(id);
        Apply(result);
    });

    /// <summary>Uygulanmış kampanyayı çıkar — sebep seçilir ve yetkilinin PIN'i istenir.</summary>
    [RelayCommand]
    private Task RemovePromotionAsync(AppliedPromotionRow? row) => RunAsync(async id =>
    {
        if (row is null) return;
        // The reason comes from RemoveReasons. A cancelled or blank answer stops here, before any
        // PIN is requested.
        var reason = await _ctx.Dialogs.AskReasonAsync($"\"{row.Name}\" kaldırılsın mı?", RemoveReasons);
        if (string.IsNullOrWhiteSpace(reason)) return;
        // Approvals asks for the PIN and calls the API with it. The result is applied only when
        // the approval completed and returned a value.
        var result = await _ctx.Approvals.RunAsync(Permission.ApplyDiscount, "Kampanyayı kaldır",
            pin => _ctx.Api.RemoveOrderPromotionAsync(id, row.PromotionId, reason, pin));
        if (result.Completed && result.Value is { } dto) Apply(dto);
    });

    /// <summary>Baskılanmış kampanyayı geri al — yetkilinin PIN'i istenir.</summary>
    [RelayCommand]
    private Task RestorePromotionAsync(SuppressedPromotionDto? row) => RunAsync(async id =>
    {
        if (row is null) return;
        var result = await _ctx.Approvals.RunAsync(Permission.ApplyDiscount, "Kampanyayı geri al",
            pin => _ctx.Api.RestoreOrderPromotionAsync(id, row.PromotionId, pin));
        if (result.Completed && result.Value is { } dto) Apply(dto);
    });

    /// <summary>Personel seçip personel indirimini koy — yetkilinin PIN'i istenir.</summary>
    [RelayCommand]
    private Task SetStaffAsync() => RunAsync(async id =>
    {
        // Starts as an empty list, so a missing device store or device leads to the message below.
        IReadOnlyList<Galvotec.Pos.Contracts.Auth.LoginUserDto> users = Array.Empty<Galvotec.Pos.Contracts.Auth.LoginUserDto>();
        if (_devices?.Current is { } dev)
            users = await _ctx.Api.GetLoginUsersAsync(dev);
        if (users.Count == 0) { Message = "Personel listesi alınamadı."; return; }
        // Each staff member is listed by name, with the role as secondary text. Cancelling returns
        // null and stops the command.
        var staff = await _ctx.Dialogs.PickAsync("Personel indirimi: personel seçin", users,
            u => u.Name, u => u.RoleName);
        if (staff is null) return;
        var result = await _ctx.Approvals.RunAsync(Permission.ApplyDiscount, "Personel indirimi (" + staff.Name + ")",
            pin => _ctx.Api.SetStaffDiscountAsync(id, staff.Id, pin));
        if (result.Completed && result.Value is { } dto) Apply(dto);
    });

    [RelayCommand]
    private Task ClearStaffAsync() => RunAsync(async id =>
    {
        var result = await _ctx.Api.ClearStaffDiscountAsync(id);
        Apply(result);
    });

    /// <summary>Sadakat üyesini QR ile tanıt (manuel isim DEĞİL). Geçersiz kod sunucu tarafından
    /// reddedilir.</summary>
    [RelayCommand]
    private Task ScanMemberAsync() => RunAsync(async id =>
    {
        // The QR text is read through a text dialog and trimmed before it is sent. The server
        // validates it.
        var raw = await _ctx.Dialogs.AskTextAsync("Sadakat QR kodunu okutun");
        if (string.IsNullOrWhiteSpace(raw)) return;
        var result = await _ctx.Api.SetLoyaltyMemberAsync(id, raw.Trim());
        Apply(result);
    });

    [RelayCommand]
    private Task ClearMemberAsync() => RunAsync(async id =>
    {
        var result = await _ctx.Api.ClearLoyaltyMemberAsync(id);
        Apply(result);
    });

    /// <summary>Dondurulmuş kampanyaları güncel kurallarla yeniden çalıştır.</summary>
    [RelayCommand]
    private Task RecalculateAsync() => RunAsync(async id =>
    {
        // If the user declines, the command ends without calling the server.
        if (!await _ctx.Dialogs.ConfirmAsync("Kampanyaları yeniden hesapla",
                "Kapanışta dondurulmuş kampanyalar güncel kurallarla yeniden hesaplanır. Alınmış ödemenin altına düşen sonuç uygulanmaz. Devam edilsin mi?")) return;
        var result = await _ctx.Api.RecalculateOrderPromotionsAsync(id);
        Apply(result);
    });

    /// <summary>Kampanya kaldırma nedenleri.</summary>
    public static readonly IReadOnlyList<string> RemoveReasons =
        ["Müşteri istemedi", "Yanlış uygulandı", "Başka kampanya tercih edildi", "Yönetici kararı"];
}
