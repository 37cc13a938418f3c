/*
 * Holds the optional GET parameters for executive reports and turns them into an ExecReportFilter,
 * rejecting out-of-range hours and filling defaults for missing values.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Ortak GET yönetici rapor parametreleri.
/// </summary>
public sealed class ExecFilterQuery
{
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public ComparisonMode? Compare { get; init; }
    public ChartGranularity? Granularity { get; init; }
    public Guid? AreaId { get; init; }
    public Guid? CategoryId { get; init; }
    public Guid? UserId { get; init; }
    public PaymentType? PaymentType { get; init; }
    public int? FromHour { get; init; }
    public int? ToHour { get; init; }

    public ExecReportFilter ToFilter()
    {
        // Hours may be null or 0 through 24 inclusive, so 24 passes, but -1 or 25 in either bound
        // throws before any filter is built.
        if (FromHour is < 0 or > 24 || ToHour is < 0 or > 24)
        {
            throw new DomainException("Report.Filter.HourBadRequest");
        }

        // Missing From, To and Granularity become their type defaults, and Compare falls back to
        // PreviousPeriod, while the area, category, user, payment and hour filters stay null.
        return new ExecReportFilter
        {
            From = From.GetValueOrDefault(),
            To = To.GetValueOrDefault(),
            Compare = Compare ?? ComparisonMode.PreviousPeriod,
            Granularity = Granularity.GetValueOrDefault(),
            AreaId = AreaId,
            CategoryId = CategoryId,
            UserId = UserId,
            PaymentType = PaymentType,
            FromHour = FromHour,
            ToHour = ToHour,
        };
    }
}
