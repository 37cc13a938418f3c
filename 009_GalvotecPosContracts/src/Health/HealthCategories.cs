/*
 * Maps health reason codes and error signatures onto six short category codes, K1 to K6. ForReason
 * looks a reason code up in four fixed sets and gives null when none holds it, so only K1 to K4
 * can come from reasons. Classify reads the signature's origin, template, source, exception type
 * names and SQL number, tries its rules in a fixed order and falls back to CodeBug. Has is the
 * case-sensitive substring test that most of those rules share.
 */
namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Satır düzeyinde ("bu HATA ne kategorisi") — sebep kodları ve hata imzaları için
/// ortak kategori sabitleri.
/// </summary>
public static class HealthCategories
{
    /// <summary>Satışa dokunan sebep.</summary>
    public const string SalesStopped = "K1";
    /// <summary>Mali cihaz / ödeme.</summary>
    public const string FiscalMoney = "K2";
    /// <summary>Geçici SQL / ağ kesintisi.</summary>
    public const string SqlTransient = "K3";
    /// <summary>Ortam: yazıcı, disk, izin, ağ.</summary>
    public const string Environment = "K4";
    /// <summary>Kod hatası.</summary>
    public const string CodeBug = "K5";
    /// <summary>Kullanıcı eyleminin meşru sonucu.</summary>
    public const string BusinessRule = "K6";

    /// <summary>
    /// Each set uses ordinal comparison, so case counts: "disk_90" gives Environment (K4), while
    /// "Disk_90" or any unlisted code gives null.
    /// </summary>
    public static string? ForReason(string code)
    {
        if (SalesStoppedReasons.Contains(code)) return SalesStopped;
        if (FiscalMoneyReasons.Contains(code)) return FiscalMoney;
        if (SqlTransientReasons.Contains(code)) return SqlTransient;
        if (EnvironmentReasons.Contains(code)) return Environment;
        return null;
    }

    /// <summary>
    /// Hata imzasını kategoriye ayırır; kurallar SIRAYLA denenir, ilk eşleşen kazanır.
    /// </summary>
    public static string Classify(HealthErrorSignatureDto e)
    {
        // Null fields become empty strings so that Has never receives null. An empty value
        // contains none of the searched parts, so a missing field matches no rule.
        var source = e.Source ?? "";
        var exType = e.ExceptionType ?? "";
        var innerType = e.InnerExceptionType ?? "";
        // Unlike Has, this test ignores case, so the desktop fatal template "Kasa: Ölümcül hata"
        // from ClientErrorKinds still matches the lower-case word. A server signature with the
        // same text does not match.
        if (e.Origin == HealthErrorSignatureDto.OriginDesktop &&
            (e.Template ?? "").Contains("ölümcül", StringComparison.OrdinalIgnoreCase))
            return SalesStopped;

        // 4060 is also listed in TransientSqlNumbers. This rule must stay ahead of the transient
        // check, so a 4060 from a source such as "MigrationRunner" (which contains "Migrat")
        // counts as SalesStopped, and anywhere else as SqlTransient.
        if (e.SqlNumber == 4060
            && Has(source, "Startup", "Program", "Migrat"))
            return SalesStopped;
        // The source is tested before the environment rule, so a source like "OkcPrinterService"
        // lands in FiscalMoney, even though it also contains "Print".
        if (Has(source, "Fiscal", "Okc", "Hugin", "TokenAdapter", "Pavo", "Payment") ||
            Has(exType, "Fiscal") || Has(innerType, "Fiscal"))
            return FiscalMoney;
        // A null SqlNumber skips this rule.
        if (e.SqlNumber is int sqlNumber && TransientSqlNumbers.Contains(sqlNumber))
            return SqlTransient;
        // The && binds tighter than ||, so this matches RetryLimitExceeded on its own, or
        // InvalidOperation only when the inner type contains SqlException.
        if (Has(exType, "RetryLimitExceeded") ||
            Has(exType, "InvalidOperation") && Has(innerType, "SqlException"))
            return SqlTransient;
        if (Has(source, "Print", "CashDrawer", "Scale") ||
            Has(exType, "IOException", "UnauthorizedAccess", "SocketException", "Win32Exception"))
            return Environment;
        // Only exception types that reach this point can count as BusinessRule: a fiscal or
        // environment source wins over a DomainException.
        if (Has(exType, "DomainException", "NotFoundException", "DbUpdateConcurrency"))
            return BusinessRule;
        return CodeBug;
    }

    /// <summary>
    /// Each part is tested as a case-sensitive substring; the first hit returns true, and an empty
    /// parts list gives false.
    /// </summary>
    private static bool Has(string value, params string[] parts)
    {
        foreach (var part in parts)
            if (value.Contains(part, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The codes are listed in declaration order, K1 through K6. BusinessRule (K6) comes after
    /// CodeBug (K5) here.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [SalesStopped, FiscalMoney, SqlTransient, Environment, CodeBug, BusinessRule];

    /// <summary>Geçici sayılan SQL hata numaraları.</summary>
    public static IReadOnlySet<int> TransientSqlNumbers { get; } = new HashSet<int>
    {
        // Deadlock kurbanı / kilit zaman aşımı / bağlantı-zamanaşımı sınıfı
        1205, -2, 8645, 1222,
        // Bulut arızası sınıfı: hizmet katmanı / elastik havuz
        40501, 49918, 49919, 49920,
        // Veritabanı erişilemiyor / bağlantı koptu
        4060, 233, 10053, 10054, 10060, 64,
    };

    private static readonly HashSet<string> SalesStoppedReasons = new(StringComparer.Ordinal)
    {
        "server_start_failed",
        "sql_unavailable",
        "crash_loop",
        "license_locked",
    };
    private static readonly HashSet<string> FiscalMoneyReasons = new(StringComparer.Ordinal) { "fiscal_error" };
    private static readonly HashSet<string> SqlTransientReasons = new(StringComparer.Ordinal) { "sql_slow" };
    private static readonly HashSet<string> EnvironmentReasons = new(StringComparer.Ordinal)
    {
        "disk_80", "disk_90", "permission_errors", "printer_failing",
        "delivery_failing", "timezone_not_turkey",
    };
}
