/*
 * Builds a plain-text kitchen ticket: centred header lines and a dashed rule, then for each line
 * its quantity and name, indented modifiers, note and guest number, then a closing rule.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Mutfak fişi önizlemesi — başlık, garson ve satırlardan düz metin.</summary>
public static class KitchenTicketPreview
{
    public sealed record Line(string ProductName, string? PortionName, decimal Quantity,
        IReadOnlyList<string> Modifiers, string? Note, int? GuestNo);

    public static string Build(string title, string? waiter, IEnumerable<Line> lines, int width = 42)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Center(Resources.Strings.Kitchen_TicketTitle, width));
        sb.AppendLine(Center(title, width));
        // The waiter line is left out when the waiter is null or blank.
        if (!string.IsNullOrWhiteSpace(waiter)) sb.AppendLine(Center(waiter!, width));
        sb.AppendLine(new string('-', width));
        foreach (var l in lines)
        {
            var name = string.IsNullOrEmpty(l.PortionName) ? l.ProductName : $"{l.ProductName} ({l.PortionName})";
            // "0.##" drops trailing zeros and keeps at most two decimals, so 2 prints as "2x"
            // while 1.5 keeps its decimals.
            sb.Append($"{l.Quantity.ToString("0.##", Desktop.Domain.Money.Turkish)}x ").AppendLine(name);
            foreach (var m in l.Modifiers) sb.Append("   ").AppendLine(m);
            if (!string.IsNullOrWhiteSpace(l.Note)) 
            {
                sb.Append("   "); 
                sb.Append(Resources.Strings.Kitchen_Note); 
                sb.Append(" ");
                sb.AppendLine(l.Note);
            }
            if (l.GuestNo is { } g) 
            {
                sb.Append("   "); 
                sb.AppendLine(string.Format(Resources.Strings.Line_Guest, g));
            }
        }
        sb.AppendLine(new string('-', width));
        return sb.ToString();
    }

    /// <summary>
    /// Pads on the left only; with width 42, a 6-character title gets (42 − 6) / 2 = 18 spaces.
    /// Text at or over the width comes back as it is, without truncation.
    /// </summary>
    static string Center(string s, int w) => s.Length >= w ? s : new string(' ', (w - s.Length) / 2) + s;
}
