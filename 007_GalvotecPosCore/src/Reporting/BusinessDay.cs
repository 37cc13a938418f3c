/*
 * Freezes a closed business day as a snapshot. Close builds a new record from an EndOfDayReport
 * after checking the CloseShift permission, that no orders are open and that no cash session is
 * open, and stores the given report JSON together with its SHA-256 hex digest. Reclose runs the
 * same checks for the same date and overwrites the snapshot in place. IsIntact recomputes the
 * digest, so an edit to ReportJson without a matching ReportHash shows as false. The three records
 * hold totals per payment type, per tax rate and per order type.
 */
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Reporting;

/// <summary>Kapatılmış iş günü — rapor JSON olarak ve SHA256 özetiyle sabitlenir.</summary>
public sealed class BusinessDay
{
    /// <summary>
    /// The parameterless constructor is private, so code outside the class gets new instances
    /// through Close; the string properties start empty rather than null.
    /// </summary>
    private BusinessDay() { ReportJson = string.Empty; ReportHash = string.Empty; ClosedByName = string.Empty; }

    public DateOnly Date { get; private set; } // iş günü
    public DateTimeOffset ClosedAt { get; private set; }
    public Guid ClosedByUserId { get; private set; }
    public string ClosedByName { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public string FiscalZReportNo { get; private set; } = null!;
    public decimal NetSales { get; private set; }
    public decimal TaxTotal { get; private set; }
    public int ClosedOrderCount { get; private set; }

    public string ReportJson { get; private set; }
    public string ReportHash { get; private set; }

    public static BusinessDay Close(
        EndOfDayReport report, string reportJson, string fiscalZReportNo, OpContext ctx)
    {
        ctx.Require(Permission.CloseShift);
        // Checks run in this order: permission, then open orders, then cash sessions. For example,
        // a report with 3 open orders fails with OpenOrdersExist carrying 3 before any cash
        // session is looked at.
        if (report.OpenOrderCount > 0) throw new DomainException(AppErrors.OpenOrdersExist, report.OpenOrderCount);
        if (report.CashSessions.Any(s => s.Status == CashSessionStatus.Open))
            throw new DomainException(AppErrors.CashSessionsOpen);

        // ReportHash is computed from the same reportJson that is stored, so a freshly closed day
        // is intact.
        return new BusinessDay
        {
            Date = report.BusinessDate,
            ClosedAt = ctx.Now,
            ClosedByUserId = ctx.UserId,
            ClosedByName = ctx.UserName,
            ApprovedByUserId = ctx.Approver?.UserId,
            FiscalZReportNo = fiscalZReportNo,
            NetSales = report.NetSales,
            TaxTotal = report.TaxTotal,
            ClosedOrderCount = report.ClosedOrderCount,
            ReportJson = reportJson,
            ReportHash = ComputeHash(reportJson)
        };
    }

    /// <summary>Aynı iş günü için yeniden üretilen raporla sabitlenmiş anlık görüntüyü
    /// tazeler (CloseShift izni gerekir; Z rapor no verilmezse eskisi kalır).</summary>
    public void Reclose(
        EndOfDayReport report, string reportJson, string fiscalZReportNo, OpContext ctx)
    {
        ctx.Require(Permission.CloseShift);
        // The date guard stops a report for another day from overwriting this day's snapshot.
        if (report.BusinessDate != Date) throw new DomainException(AppErrors.ValidationFailed);
        if (report.OpenOrderCount > 0) throw new DomainException(AppErrors.OpenOrdersExist, report.OpenOrderCount);
        if (report.CashSessions.Any(s => s.Status == CashSessionStatus.Open))
            throw new DomainException(AppErrors.CashSessionsOpen);

        ClosedAt = ctx.Now;
        ClosedByUserId = ctx.UserId;
        ClosedByName = ctx.UserName;
        ApprovedByUserId = ctx.Approver?.UserId;
        // Only null keeps the old number; an empty string is not null and replaces it.
        FiscalZReportNo = fiscalZReportNo ?? FiscalZReportNo;
        NetSales = report.NetSales;
        TaxTotal = report.TaxTotal;
        ClosedOrderCount = report.ClosedOrderCount;
        ReportJson = reportJson;
        ReportHash = ComputeHash(reportJson);
    }

    /// <summary>
    /// The digest is taken over the UTF-8 bytes and written as uppercase hex, so any change to
    /// characters or whitespace in the JSON changes it.
    /// </summary>
    public static string ComputeHash(string reportJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reportJson)));

    /// <summary>
    /// This is an exact string comparison, so a stored hash in lowercase hex would read as not
    /// intact.
    /// </summary>
    public bool IsIntact => ComputeHash(ReportJson) == ReportHash;
}

public sealed record PaymentTypeTotal(
    PaymentType Type, MealCardType? MealCardType, int Count, decimal Amount);

public sealed record TaxRateTotal(
    decimal RatePercent, decimal GrossAmount, decimal NetAmount, decimal TaxAmount);

public sealed record OrderTypeTotal(OrderType Type, int OrderCount, decimal Amount);
