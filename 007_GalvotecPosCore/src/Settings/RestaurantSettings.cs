/*
 * Holds restaurant-wide settings read by the flows: currency, service charge, business-day
 * boundary, receipts, PIN age, and which permissions need approval. The approval set exists twice,
 * as a CSV string property and as a HashSet parsed from it on first read. Update rewrites both
 * together so they stay in step. Update checks currency, percent and hour before any field is
 * assigned.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Settings;

// Restoran ayarları — tek satır (Id hep SingletonId); akışların okuduğu genel ayarlar.
public sealed class RestaurantSettings : Entity
{
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Null until ApprovalRequiredPermissions first parses ApprovalRequiredCsv or Update assigns
    /// it; after that the CSV is not parsed again.
    /// </summary>
    private HashSet<Permission> _approvalRequired;

    // Onay gerektiren kritik işlemler. Varsayılan: OpContext.DefaultSensitivePermissions.
    private string ApprovalRequiredCsv { get; set; } = PermissionNames.ToCsv(OpContext.DefaultSensitivePermissions);

    private RestaurantSettings()
    {
        RestaurantName = string.Empty;
        CurrencyCode = "TRY";
        DefaultRegisterName = string.Empty;
    }

    public RestaurantSettings(string restaurantName) : this()
    {
        // Every instance built through this constructor gets the same fixed Id.
        Id = SingletonId;
        RestaurantName = RequireText(restaurantName, "name_required", 100);
        DefaultRegisterName = "Kasa 1";
        // With 5, BusinessDateFor maps 03:00 on the 10th to the 9th and 05:00 to the 10th.
        BusinessDayStartHour = 5;
        RequireOpenCashSessionForPayment = true;
        PinMaxAgeDays = 90;                      // PIN yaşlandı uyarısı: 90 gün (0 = uyarı kapalı)
    }

    public string RestaurantName { get; private set; }
    public string CurrencyCode { get; private set; }              // ISO 4217
    public bool ServiceChargeEnabled { get; private set; }
    public decimal DefaultServiceChargePercent { get; private set; }
    public int BusinessDayStartHour { get; private set; }         // rapor iş günü başlangıç saati
    public bool RequireOpenCashSessionForPayment { get; private set; }
    public string DefaultRegisterName { get; private set; }
    public string ReceiptHeader { get; private set; }
    public string ReceiptFooter { get; private set; }
    public int PinMaxAgeDays { get; private set; }

    // Onay gerektiren izinler — operasyon bağlamı bu kümeden okur.
    public IReadOnlySet<Permission> ApprovalRequiredPermissions => _approvalRequired ??= PermissionNames.Parse(ApprovalRequiredCsv);

    // Gün sonu saati — null = tanımsız.
    public TimeOnly? ClosingTime { get; private set; }
    /// <summary>
    /// Passing null clears the closing time.
    /// </summary>
    public void SetClosingTime(TimeOnly? closingTime) => ClosingTime = closingTime;

    // Stok sayım düzeltmesi onay gerektirsin mi (varsayılan false).
    public bool StockAdjustNeedsApproval { get; private set; }

    public void SetStockAdjustNeedsApproval(bool value) => StockAdjustNeedsApproval = value;

    /// <summary>
    /// Replaces every editable setting at once. ClosingTime and StockAdjustNeedsApproval change
    /// only through their own setters.
    /// </summary>
    public void Update(
        string restaurantName,
        string currencyCode,
        bool serviceChargeEnabled,
        decimal defaultServiceChargePercent,
        int businessDayStartHour,
        bool requireOpenCashSessionForPayment,
        string defaultRegisterName,
        string receiptHeader,
        string receiptFooter,
        int pinMaxAgeDays,
        IEnumerable<Permission> approvalRequiredPermissions)
    {
        // Any three ASCII letters pass, so 'usd' is stored as 'USD'; null or any other length
        // fails.
        if (currencyCode is not { Length: 3 } || !currencyCode.All(char.IsAsciiLetter))
            throw new DomainException("currency_invalid");
        // Bounds are inclusive: 0 and 100 percent are allowed, as are hours 0 through 23.
        if (defaultServiceChargePercent is < 0 or > 100) throw new DomainException("percent_invalid");
        if (businessDayStartHour is < 0 or > 23) throw new DomainException("business_hour_invalid");

        RestaurantName = RequireText(restaurantName, "name_required", 100);
        CurrencyCode = currencyCode.ToUpperInvariant();
        ServiceChargeEnabled = serviceChargeEnabled;
        DefaultServiceChargePercent = defaultServiceChargePercent;
        BusinessDayStartHour = businessDayStartHour;
        RequireOpenCashSessionForPayment = requireOpenCashSessionForPayment;
        DefaultRegisterName = RequireText(defaultRegisterName, "name_required", 40);
        ReceiptHeader = OptionalText(receiptHeader, 500);
        ReceiptFooter = OptionalText(receiptFooter, 500);
        // Out-of-range values are clamped, not rejected: -5 becomes 0, which turns the warning
        // off, and 5000 becomes 3650.
        PinMaxAgeDays = Math.Clamp(pinMaxAgeDays, 0, 3650);
        // OrderVoid ve CloseShift her zaman onay gerektirir; ayardan kaldırılamaz.
        _approvalRequired = approvalRequiredPermissions.Concat([Permission.OrderVoid, Permission.CloseShift]).ToHashSet();
        // The CSV is sorted by enum value with duplicates removed. An empty input still stores
        // OrderVoid and CloseShift.
        ApprovalRequiredCsv = PermissionNames.ToCsv(_approvalRequired);
    }

    /// <summary>
    /// Checked the same way as the register name in Update.
    /// </summary>
    public void RenameDefaultRegister(string name)
        => DefaultRegisterName = RequireText(name, "name_required", 40);

    // Kasa iş günü: işletme gün başı saatinden sonraki takvim günü (local).
    public DateOnly BusinessDateFor(DateTimeOffset localNow) =>
        DateOnly.FromDateTime(localNow.AddHours(-BusinessDayStartHour).DateTime);

    // Servis ücreti kapalıysa null; bölge yüzdesi verilmişse o, aksi halde varsayılan (> 0 ise), yoksa null.
    public decimal? ServiceChargeFor(decimal? areaPercent)
        => !ServiceChargeEnabled
            ? null
            : areaPercent is { } p ? p : (DefaultServiceChargePercent > 0 ? DefaultServiceChargePercent : null);
}
