using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop;

namespace CashReports;

/// <summary>
/// Data side of the demo cash reports: the drawer sessions of <see cref="ReportsDemoData"/> seen as
/// <see cref="Session"/> rows, plus the small helpers the report code uses.
/// </summary>
internal sealed partial class CashReportService
{
    /// <summary>The demo has one drawer; every session row carries its name.</summary>
    private const string RegisterName = "Kasa 1";

    private readonly ReportsDemoData _data;

    public CashReportService(ReportsDemoData data)
    {
        _data = data;
        Sessions = data.Sessions.Select(ToSession).ToList();
    }

    private DateOnly Today => _data.Today;
    private string Currency => _data.Currency;
    private string BusinessName => _data.BusinessName;
    private IReadOnlyDictionary<Guid, string> Users => _data.Users;
    private List<Session> Sessions { get; }

    /// <summary>One drawer session as the cash reports read it.</summary>
    private sealed class Session
    {
        public Guid Id { get; init; }
        public DateOnly BusinessDate { get; init; }
        public DateTime OpenedAtLocal { get; init; }
        public DateTimeOffset OpenedAt => new(OpenedAtLocal);
        public Guid OpenedByUserId { get; init; }
        public string OpenedByName { get; init; } = string.Empty;
        public Guid? ClosedById { get; init; }
        public string? ClosedByName { get; init; }
        public DateTime? ClosedAt { get; init; }
        public decimal OpeningFloat { get; init; }
        public decimal CashSales { get; init; }
        public decimal CardSales { get; init; }
        public decimal OtherSales { get; init; }
        public decimal FloatIn { get; set; }
        public decimal FloatOut { get; set; }
        public decimal PaidIn { get; set; }
        public decimal PaidOut { get; set; }
        public decimal? Counted { get; init; }
        public string OpenerNote { get; init; } = string.Empty;
        public List<CashMovementRowDto> Movements { get; init; } = new();
        public List<CashCountLineDto> CountLines { get; init; } = new();
        public bool Closed => ClosedAt is not null;
        public decimal Expected => OpeningFloat + CashSales + FloatIn + PaidIn - FloatOut - PaidOut;
        public decimal Difference => Counted is { } c ? c - Expected : 0m;
    }

    private static Session ToSession(DemoCashSession s) => new()
    {
        Id = s.Id,
        BusinessDate = s.Date,
        OpenedAtLocal = s.OpenedAt,
        OpenedByUserId = s.UserId,
        OpenedByName = s.UserName,
        ClosedById = s.ClosedById,
        ClosedByName = s.ClosedByName,
        ClosedAt = s.ClosedAt,
        OpeningFloat = s.OpeningFloat,
        CashSales = s.CashSales,
        CardSales = s.CardSales,
        OtherSales = s.OtherSales,
        PaidIn = s.CashIn,
        PaidOut = s.CashOut,
        Counted = s.CountedAmount,
        OpenerNote = s.Note ?? string.Empty,
        Movements = s.Movements.ToList(),
        CountLines = s.CountLines.ToList(),
    };

    /// <summary>The filter's range, with an unset end taking <paramref name="today"/>.</summary>
    private static (DateOnly From, DateOnly To) ResolveRange(ExecReportFilter f, DateOnly today)
        => (f.From == default ? today : f.From, f.To == default ? today : f.To);

    /// <summary>Report row of one session; the difference and threshold flag exist only once it is closed.</summary>
    private static CashSessionRowDto ToSessionRow(Session s, decimal threshold)
    {
        decimal? difference = s.Closed ? s.Difference : null;
        return new CashSessionRowDto(
            s.Id, s.BusinessDate, RegisterName, s.Closed ? CashSessionStatus.Closed : CashSessionStatus.Open,
            s.OpenedByUserId, s.OpenedByName, s.OpenedAt,
            s.ClosedById, s.ClosedByName, s.ClosedAt is { } c ? new DateTimeOffset(c) : null,
            s.OpeningFloat, s.CashSales, s.CardSales, s.OtherSales,
            s.FloatIn + s.PaidIn, s.FloatOut + s.PaidOut, 0m,
            s.Expected, s.Counted, difference,
            difference is { } d && Math.Abs(d) > threshold,
            string.IsNullOrEmpty(s.OpenerNote) ? null : s.OpenerNote);
    }

    /// <summary>Month label of a timeline bucket, e.g. "mart 2025".</summary>
    private static string PeriodLabel(DateOnly monthStart) => monthStart.ToString("MMMM yyyy", _culture);

    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static decimal RoundPercent(decimal value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    /// <summary>Random source and the weighted product list of a pick.</summary>
    private struct WeightedPicker
    {
        public Random Rng;
        public double[] weights;
        public double weightSum;
        public List<Product> sellable;
    }

    private struct DateHolder
    {
        public DateOnly Date;
    }

    private struct SessionHolder
    {
        public Session Session;
    }

    /// <summary>Per-minute coverage counts of one day (a difference array from <see cref="Start"/>).</summary>
    private struct MinuteTally
    {
        public DateTime Start;
        public int[] diff;
    }
}
