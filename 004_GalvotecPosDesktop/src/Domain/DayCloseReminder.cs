using System.Globalization;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Akşam "günü kapatmayı unutmayın" hatırlatmasının zamanı.</summary>
public static class DayCloseReminder
{
    /// <summary>"SS:dd" biçimindeki kapanış saati.</summary>
    public static bool TryParseClosingTime(string? text, out TimeOnly time) =>
        TimeOnly.TryParseExact(text?.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// Bugünkü iş gününde satış yapıldıysa ve kapanış saati geçtiyse hatırlatma zamanıdır. Kapanış saati
    /// yoksa son satıştan bir saat sonrası esas alınır. İş günü <paramref name="dayStartHour"/>'da başlar.
    /// </summary>
    public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastSaleAt, string? closingTime, int dayStartHour)
    {
        if (lastSaleAt is not { } sale) return false;
        var localNow = now.ToLocalTime().DateTime;
        var day = BusinessDay(localNow, dayStartHour);
        if (BusinessDay(sale.ToLocalTime().DateTime, dayStartHour) != day) return false;
        DateTime due;
        if (TryParseClosingTime(closingTime, out var close))
        {
            due = day.ToDateTime(close);
            // Gece yarısından sonraki kapanış saati iş gününün ertesi takvim gününe düşer.
            if (close.Hour < dayStartHour) due = due.AddDays(1);
        }
        else
        {
            due = sale.ToLocalTime().DateTime.AddHours(1);
        }
        return localNow >= due;
    }

    private static DateOnly BusinessDay(DateTime local, int dayStartHour) =>
        DateOnly.FromDateTime(local.AddHours(-dayStartHour));
}
