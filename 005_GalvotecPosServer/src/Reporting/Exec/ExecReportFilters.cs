/*
 * Fills in missing ends of an executive report date range and rejects bad ranges, converts
 * timestamps to a given time zone, and buckets times into half-hour slots.
 */
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Reporting.Exec
{
    internal static class ExecReportFilters
    {
        public static ExecReportFilter Normalize(ExecReportFilter filter, DateOnly today)
        {
            // A missing bound copies the other bound, or becomes today when both are missing, so a
            // filter with only To set covers that single day.
            var from = filter.From == default ? filter.To == default ? today : filter.To : filter.From;
            var to = filter.To == default ? filter.From == default ? today : filter.From : filter.To;
            // Reversed ranges and ranges longer than 400 days, as counted by
            // ReportPeriods.DayCount, raise a DomainException.
            return from > to || ReportPeriods.DayCount(from, to) > 400
                ? throw new DomainException(/*<a:Namespace>*/aua.ezu.gZ()/*</a:Namespace>*/)
                : filter with { From = from, To = to };
        }
        public static DateTime ToLocal(DateTimeOffset value, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(value, zone).DateTime;
        /// <summary>
        /// Slots run from 0 to 47, for example 14:45 gives 14*2+1 = 29.
        /// </summary>
        public static int HalfHourSlot(DateTime time) => time.Hour * 2 + (time.Minute >= 30 ? 1 : 0);
    }
}
