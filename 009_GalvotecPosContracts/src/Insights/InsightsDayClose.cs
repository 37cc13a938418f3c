using Galvotec.Pos.Contracts.MultiBranch;

namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Insights'a gönderilen TEK PARÇA dükkan gün kapanış paketi — ilgili dükkanı
/// O GÜN tam dolduran her şey (Galvotec parça 8, Insights ANALYTICS §6.2 C). Dükkan
/// gün kapandığında günün ÖDEME ALINDIKTAN SONRASINDA SONUÇLANMIŞ hali kuyruğa
/// düşer (<c>InsightsDayCloseBuilder</c>): önce tüm tables-desk ödemeleri DB'ye
/// yazılır, SONRA bu paket kurulur — böylece paket ödeme toplamlarına FIFO saniye
/// çarpışması derdi olmadan güvenir. Parça 7 Z-raporundan yalnız ARTIŞ: bölge/
/// birim/şube ciroları, yüklenici (A notu) ayrımı, çekmece Z oturumları. Kodlayan
/// OKUMASI <see cref="Schema"/> versiyonuyla dayanır (A12).
///
/// Bu bilerek HAM TOTAL paketidir (<c>_snapshot_totals_*</c> write table'ları —
/// satır ID'leri / audit / masa adı / terminal adı YOK, multi_branches parça 1
/// dilimi disiplini). Para int (kuruş), sayaçlar int, envanter düşülmüş/ölü/waste
/// AYRI alanlar (B5 netleştirmesi). Tamper kanıtı DayReportHash Z-canonical'den
/// (içeriğe DAHİL DEĞİL — Restore yaklaşımıyla aynı rasyonel).
///
/// Tutar kaynağı Z RAPORU değil DB TOTAL'idir (A6) — Z alt/üst sınırına çekilir,
/// düzeltilmez; iptaller ayrı kanal (A8).
/// </summary>
public sealed record InsightsDayClose
{
    /// <summary>Şu anki şema versiyonu. Builder bunu yazar; kodlayan uyumsuz
    /// versiyonda reddeder. Alan eklemesi ARTIŞSAL (geriye uyumlu); versiyon
    /// bump'ı yalnız kırıcı değişimde.</summary>
    public const int CurrentSchema = 1;

    /// <summary><c>InsightsSnapshotRowSet.Schema</c> ile aynı rasyonel: yazan ≤ okuyan.</summary>
    public int Schema { get; init; } = CurrentSchema;

    // -- Gün kimliği ----------------------------------------------------

    /// <summary>İş günü; Insights upsert anahtarı <c>(customer, branch, BusinessDate)</c>.
    /// Bildirilen başlangıç saatiyle o iş gününe DÜŞEN EN SON kapanıştaki değerler (A1).</summary>
    public DateOnly BusinessDate { get; init; }

    /// <summary>
    /// Nullable with no default here, so a package built without a close time carries null rather
    /// than a placeholder time; readers must handle that case.
    /// </summary>
    public DateTimeOffset? ClosedAt { get; init; }

    /// <summary>Günün Z raporu canonical hash'i = tamper kanıtı (3A/A6); dükkanda post kaydı
    /// yoksa (listeden kapatma) yazılmaz.</summary>
    public string? DayReportHash { get; init; }

    /// <summary>Mali Z sıra no = gün-sınır hattı (A1/A10); NULL = mali escrow kapalı.</summary>
    public string? FiscalZReportNo { get; init; }

    /// <summary>Dükkanın bildirilen gün başlangıç saati (0-23; reconfigure ile değişmez, A1/A12).</summary>
    public int DayStartHour { get; init; }

    /// <summary>
    /// Pairs with DayStartHour to place the business day on a clock: the value is minutes from UTC,
    /// so 180 means three hours ahead. It defaults to 0, which reads the same as a UTC shop, so a
    /// package where the builder never set it cannot be told apart from a true UTC shop.
    /// </summary>
    public int UtcOffsetMinutes { get; init; }

    /// <summary>
    /// Defaults to "TRY" when the builder does not set it. Amounts in the package are integer minor
    /// units, so 12345 in this currency stands for 123.45.
    /// </summary>
    public string Currency { get; init; } = "TRY";

    /// <summary>
    /// Defaults to an empty string rather than null, so readers get a non-null name even when none
    /// was supplied.
    /// </summary>
    public string BusinessName { get; init; } = string.Empty;

    /// <summary>19.07.2026'dan ÖNCE denenmiş ve kısıtlanmış fiscal gün mü — Insights bu
    /// günü muhasebeye/GİB'e yollamaz (11.A.12; Sicil, 15.02.2026 deneme değil). Dükkan
    /// ayarından okunur; tüm gün snapshot'larına damgalanır (bugünden geriye kalıcı).</summary>
    public bool IsTrialPeriod { get; init; }

    // -- Satış (3A/A6: masa payı dahil ham total) ------------------------

    public InsightsSales Sales { get; init; } = InsightsSales.Empty;

    // -- Ödemeler — Z ile aynı DateTimeExtensions.Round (A11) ------------

    /// <summary>Ödeme türü bazlı; int kuruş; kasiyer=cashier id (A11) — Z kasa kırılımıyla aynı.</summary>
    public List<BranchPaymentTotal> Payments { get; init; } = new();

    // -- Envanter kanalları ----------------------------------------------

    /// <summary>Ürün kırılımı; iptaller AYRI kanal (otelwaiter post kayıtları) — Insights
    /// ürün revenue/iptal ayrımı için (B5, A8).</summary>
    public List<BranchProductSales> Products { get; init; } = new();

    /// <summary>Çoklu makbuz dağıtılmış kalemler de kendi Euro Band oranında — Z ile aynı (A11).</summary>
    public List<BranchTaxRateTotal> TaxBreakdown { get; init; } = new();

    // -- Boyut kırılımları (B3/B5) ---------------------------------------

    public List<InsightsHourBucket> Hourly { get; init; } = new();

    /// <summary>
    /// Starts as an empty list, not null, so a day with no channel activity still serializes as an
    /// empty collection.
    /// </summary>
    public List<InsightsChannelTotal> Channels { get; init; } = new();

    /// <summary>
    /// Like Channels, it defaults to an empty list, so consumers can iterate it without a null
    /// check when no order-type totals were added.
    /// </summary>
    public List<InsightsOrderTypeTotal> OrderTypes { get; init; } = new();

    /// <summary>Günün tüm vardiya hakedişleri; çalışan tanımları dimension snapshot'ından gelir (B3).</summary>
    public List<InsightsStaffLine> Staff { get; init; } = new();

    // -- Stok (B5 netleştirmesi) -----------------------------------------

    public InsightsDayStock Stock { get; init; }

    /// <summary>Parça 7 Z-oturumlarının günle örtüşen PARÇALARI (B3) — day_Data otomatik
    /// kapanışlarını da kapsar (benchmark tamlığı). Day kilidiyle anlık okuma (A10).</summary>
    public List<InsightsCashRegister> CashSessions { get; init; } = new();
}
