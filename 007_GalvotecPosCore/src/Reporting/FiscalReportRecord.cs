namespace Galvotec.Pos.Core.Reporting;

/// <summary>
/// Bir fiskal cihaz raporunun (X veya Z) yerelde arşivlenen kaydı. Cihaz, Z
/// toplamlarını kendi hafızasında tutar; biz de mutabakat ve takip için aynı
/// özet bilgiyi burada saklarız.
/// </summary>
public sealed class FiscalReportRecord
{
    // EF Core varlık oluşturma için.
    private FiscalReportRecord()
    {
        // Placeholders keep the non-nullable strings non-null until the materializer overwrites
        // them; "{}" keeps ReportJson parseable as an empty JSON object.
        DeviceId = string.Empty;
        Vendor = string.Empty;
        ReportJson = "{}";
    }

    /// <summary>
    /// The constructor copies every argument as given, without checks, so callers own the validity
    /// of ZNo, totals and JSON. IsZReport separates Z reports from X reports in the same table.
    /// </summary>
    public FiscalReportRecord(
        Guid id, bool isZReport, DateOnly businessDate, int zNo, string ekuNo,
        string deviceId, string vendor, decimal total, int receiptCount,
        string reportJson, DateTimeOffset takenAt, Guid? userId)
    {
        Id = id;
        IsZReport = isZReport;
        BusinessDate = businessDate;
        ZNo = zNo;
        EkuNo = ekuNo;
        DeviceId = deviceId;
        Vendor = vendor;
        Total = total;
        ReceiptCount = receiptCount;
        ReportJson = reportJson;
        TakenAt = takenAt;
        UserId = userId;
    }

    public Guid Id { get; private set; }
    public bool IsZReport { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public int ZNo { get; private set; }
    public string EkuNo { get; private set; }
    public string DeviceId { get; private set; }
    public string Vendor { get; private set; }
    public decimal Total { get; private set; }
    public int ReceiptCount { get; private set; }
    public string ReportJson { get; private set; }
    public DateTimeOffset TakenAt { get; private set; }
    public Guid? UserId { get; private set; }
}
