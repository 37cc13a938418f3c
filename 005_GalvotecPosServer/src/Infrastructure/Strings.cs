#pragma warning disable CS8981 // the holder keeps the lower-case names the code calls

using Galvotec.Pos.Core.Common;

/// <summary>
/// The server's shared texts (read as <c>Strings</c>, and as <c>i18n</c> by the inventory queries).
/// The members whose names hide their text (aeo, tI, tl, aeP, yX, tm) are hidden strings: they
/// are not recovered and return their own name (nameof). The default networks (ip128-ip133) are
/// the private and link-local ranges that <c>NetworkAccess</c> admits by default.
/// </summary>
public static class Strings
{
    // Hidden strings: each returns its own name.
    public static string aeo => nameof(aeo);
    public static string tI => nameof(tI);
    public static string tl => nameof(tl);
    public static string aeP => nameof(aeP);
    public static string yX => nameof(yX);
    public static string tm => nameof(tm);

    // NetworkAccess default networks: IPv4 private ranges, IPv4 link-local, IPv6 unique-local and
    // link-local. Loopback is admitted separately.
    public const string ip128 = "10.0.0.0/8";
    public const string ip129 = "172.16.0.0/12";
    public const string ip130 = "192.168.0.0/16";
    public const string ip131 = "169.254.0.0/16";
    public const string ip132 = "fc00::/7";
    public const string ip133 = "fe80::/10";

    public const string CommaSeparator = ", ";
    public const string TestCultureName = "tr-TR";
    public const string ExecUncategorized = "Kategorisiz";

    // Backups and schema acceptance.
    public static string BackupKeyNotFound() => "Yedek şifreleme anahtarı bulunamadı.";
    public const string DenetimYazılamadıServis = "Şema kabulü yedek klasörüne yazılamadı: ";
    public const string DenetimYazılamadıDb = "Şema kabulü denetim izine yazılamadı: ";
    public const string DenetimYazılamadıSis = "Şema kabulü olay günlüğüne yazılamadı: ";

    // Fiscal cancel of a paid order (OrderService).
    public const string OrderFiscalCancelOperation = "order.fiscal-cancel";
    public const string ApproverRequired = ErrorCodes.ApprovalRequired;
    public const string OrderApprover = "Sipariş iptali";
    public const string OrderIptalGerekceGerekli = ErrorCodes.ReasonRequired;
    public const string OrderCancelSaleResolveFailed = "Order {OrderNo}: the device sale could not be resolved for the receipt proof ({Error}).";
    public const string OrderReceiptNumberRequired = ErrorCodes.FiscalCancelProofMismatch;
    public const string StokUretimOwnerPinForReason = ErrorCodes.FiscalCancelOwnerApproval;
    public const string SecurityEventWarning = "Order";
    public const string OrderIptalFisRefundRequired = "order.fiscal-cancel.requested";
    public const string OrderIptalFisDemanded = "order.fiscal-cancel.return-required";
    public const string OrderIptalFisRecoveryRequired = "order.fiscal-cancel.recovery-required";
    public const string OrderIptalFisReverseFailed = "order.fiscal-cancel.failed";
    public const string OrderIptalFisManuelHidden = ErrorCodes.FiscalReturnRequired;
    public const string OrderIptalCihazEkSeparator = " — ";
    public const string KarayIadeKayitSipariste = "Fiş iptali belirsiz; satış ";
    public const string KarayIadeKayitSorgu = " cihazda sorgulanmalı: ";
    public const string KarayIadeKayitFisBasarisiz = "Fiş iptali sonucu belirsiz: ";
    public const string OrderRecoveryRequIndicator = "fiscal-recovery-required";
    public const string OrderIptalBelirsizAciklama = ErrorCodes.FiscalRecoveryRequired;
    public const string SatisIptalTersKayitHidden = ErrorCodes.FiscalCancelFailed;

    // Promotion headlines (PromotionMapping).
    public const string PromCultureName = "tr-TR";
    public const string PromMoneyFormat = MoneyMath.DefaultCurrency;
    public const string PromPercentFormat = "0.##";
    public const string PromHeadlineColon = ": ";
    public const string PromHeadlineCombo = "Menü (";
    public const string PromHeadlineCombo2 = "): ";
    public const string PromHeadlineSep = " + ";
    public const string PromHeadlineSep3 = " · ";
    public const string PromHeadlineChannelSep = ", ";
    public const string PromHeadlineTierJoin = " / ";
    public const string PromHeadlineThreshold = " üzeri ";
    public const string PromHeadlinePlus = " +";
    public const string PromHeadlineGift = " hediye";
    public const string PromHeadlineCoupon = "kuponla";
    public const string PromHeadlineStaff = "personel";
    public const string PromHeadlineLoyalty = "sadakat üyesi";
    public const string PromHeadlineFirstOrder = "ilk sipariş";
    public const string PromHeadlineCustomer = "kayıtlı müşteri";
    public const string PromHeadlineExclusive = "diğer kampanyalarla birleşmez";
    public const string PromChannelAdisyon = "Adisyon";
    public const string PromChannelDelivery = "Paket";
    public const string PromChannelTakeaway = "Gel-al";
    public const string PromChannelTable = "Masa";
    public const string PromProductsEveryone = "Tüm ürünler";
    public const string PromCategoryFallback = "Kategori";
    public const string PromProductFallback = "Ürün";
    public const string PromNoProductMatched = "Ürün seçilmedi";
    public const string PromRewardPercent = "%";
    public const string PromRewardOff = " indirim";
    public const string PromRewardMonetary = " fiyat";

    // Inventory queries (read as i18n).
    public const string UnknownSupplier = "Bilinmeyen tedarikçi";
    public static string ParameterRequired(string name) => $"'{name}' parametresi gerekli.";
    public static string MovementRangeTooLong(int days) => $"Tarih aralığı en fazla {days} gün olabilir.";

    /// <summary>
    /// One keyset batch of the stock ledger, from the first sequence at or after
    /// <paramref name="fromSequence"/>, at most <paramref name="take"/> sequences wide. Both values
    /// go as parameters; the form runs on SQL Server and on the SQLite stand-in alike.
    /// </summary>
    public static FormattableString HashVerifyMovementsSql(int take, long fromSequence) =>
        $"SELECT * FROM StockMovements WHERE Sequence >= {fromSequence} AND Sequence < (SELECT MIN(Sequence) FROM StockMovements WHERE Sequence >= {fromSequence}) + {take} ORDER BY Sequence";
}
