using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Licensing;

using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// POS'un bulut kanalından gönderdiği raporları okuma yolu. Salt okunur.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Gönderilmiş iş günleri, en yeni önce; <paramref name="since"/>
    /// verildiyse o gün ve sonrası. En fazla 366 kayıt.</summary>
    public async Task<IReadOnlyList<BusinessDayDto>> GetDaysAsync(
        DateOnly? since, int take, CancellationToken ct)
    {
        var query = this._db.BusinessDays.AsNoTracking();
        if (since.HasValue)
        {
            // The date is copied to a local so the query captures a plain value rather than the
            // nullable.
            var min = since.Value;
            query = query.Where(d => d.Date >= min);
        }
        return (await query
            .OrderByDescending(d => d.Date)
            .Take(Math.Clamp(take, 1, 366))
            .ToListAsync(ct))
            .Select(d => d.ToDto())
            .ToList();
    }

    /// <summary>Alınmış mali raporlar, en yeni önce; <paramref name="since"/>
    /// verildiyse bir önceki günün başından (yerel saat) itibaren alınanlar.
    /// En fazla 366 kayıt.</summary>
    public async Task<IReadOnlyList<FiscalReportDto>> GetFiscalReportsAsync(
        DateOnly? since, int take, CancellationToken ct)
    {
        var query = this._db.FiscalReports.AsNoTracking();
        if (since.HasValue)
        {
            // The lower bound starts one day before since, at local midnight, so reports taken
            // late on the previous evening are included. It uses the UTC offset in effect now, not
            // on that date, so across a daylight-saving change the bound can move by an hour.
            var from = new DateTimeOffset(since.Value.AddDays(-1).ToDateTime(TimeOnly.MinValue),
                TimeZoneInfo.Local.GetUtcOffset(DateTime.Now));
            query = query.Where(r => r.TakenAt >= from);
        }
        return (await query
            .OrderByDescending(r => r.TakenAt)
            .Take(Math.Clamp(take, 1, 366))
            .ToListAsync(ct))
            .Select(r =>
            {
                var fiscal = Deserialize(r.ReportJson);
                // Only Ingenico reports get ZeroBasedSequence.VendorPrefix; for every other vendor
                // the built number is just FIS plus the Z number.
                var vendor = r.Vendor == nameof(Galvotec.Pos.Fiscal.Models.FiscalVendor.Ingenico) ? ZeroBasedSequence.VendorPrefix : string.Empty;
                // D8 pads the Z number to eight digits, so 42 becomes FIS00000042.
                var ekuNo = vendor + $"FIS{r.ZNo:D8}";
                return ToDto(fiscal, r.IsZReport, r.ZNo, ekuNo, r.EkuNo, r.TakenAt);
            })
            .ToList();
    }

    /// <summary>Bugünden önceki bir iş gününden kalmış, hâlâ açık en eski
    /// sipariş: iş günü, gösterim etiketi ve kimliği; yoksa <c>null</c>.
    /// Deneme lisansında deneme satışları da sayılır.</summary>
    public async Task<(DateOnly BusinessDate, string Label, Guid OrderId)?> FindStaleOpenOrderAsync(
        DateOnly today, CancellationToken ct)
    {
        var includeTrial = this._license.Current.IsTrial;
        var order = await this._db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate < today
                && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid)
                && (includeTrial || !o.IsTrialSale))
            .OrderBy(o => o.BusinessDate)
            .ThenBy(o => o.OpenedAt)
            .Select(o => new { o.Id, o.BusinessDate, o.OrderNo, o.TableName })
            .FirstOrDefaultAsync(ct);
        if (order == null)
        {
            return null;
        }
        // A blank or whitespace table name drops the table prefix and leaves only the order
        // number.
        var label = !string.IsNullOrWhiteSpace(order.TableName)
            ? $"{order.TableName} · Sipariş #{order.OrderNo}"
            : $"Sipariş #{order.OrderNo}";
        return (order.BusinessDate, label, order.Id);
    }
}
