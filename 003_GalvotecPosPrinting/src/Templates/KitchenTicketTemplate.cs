/*
 * Builds a kitchen station ticket from a KitchenTicketModel in one pass. It prints a void banner
 * when any item is void, then a reprint marker, the station, a where line and the waiter/time
 * line. Items are grouped under course headers as they appear in order, followed by the ticket
 * note, a beep and a cut. ShortName trims the customer name for tableless orders.
 */
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

// Mutfak fişi: istasyon adı, masa/paket bilgisi, garson ve saat,
// ders ayraçlarıyla ürünler, iptaller, notlar; sonunda bip ve kesim.
public static class KitchenTicketTemplate
{
    // Müşteri adını kısaltır: "Ad S."; ilk kelime en fazla 20 karakter.
    public static string? ShortName(string? fullName)
    {
        // Splitting drops blanks and trims, so "  ayşe   yılmaz " gives "ayşe Y.". A single word
        // comes back alone, cut to 20 characters. Null or blank input returns null.
        string[] parts = (fullName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries
                                                                | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return null;
        string first = parts[0].Length <= 20 ? parts[0] : parts[0][..20];
        return parts.Length == 1 ? first : $"{first} {char.ToUpper(parts[^1][0], Fmt.Tr)}.";
    }

    public static PrintDocument Build(KitchenTicketModel m,
                                      ReceiptLabels? labels = null)
    {
        ReceiptLabels t = labels ?? ReceiptLabels.Turkish;         // ← seçili dil
        var d = new PrintDocument(m.Station);

        if (m.Items.Any(i => i.IsVoid))
            d.Text("*** " + t.Void + " ***", TextAlign.Center, true, TextSize.Double, true);

        if (m.IsReprint)
            d.Center("** " + t.Reprint + " **", true);

        d.Center(m.Station.ToUpper(Fmt.Tr), true, TextSize.Double);        // istasyon

        // "Masa 9" already starts with the label, so it becomes "MASA 9", while "9" gets the
        // uppercased label in front. With no table, the uppercased OrderType or an empty string is
        // used.
        string whereLine = m.TableName is null
            ? (m.OrderType ?? string.Empty).ToUpper(Fmt.Tr)
            : (m.TableName.StartsWith(t.Table + " ", true, Fmt.Tr)
                ? m.TableName.ToUpper(Fmt.Tr)
                : t.Table.ToUpper(Fmt.Tr) + " " + m.TableName);
        // The guest count is added only for table orders with a count above zero, e.g. " · 4 "
        // followed by the guests label.
        if (m.TableName != null && m.GuestCount is > 0)
            whereLine += $" · {m.GuestCount} {t.Guests.ToUpper(Fmt.Tr)}";
        if (whereLine.Length > 0)
            d.Center(whereLine, true, TextSize.Double);                     // masa/paket
        // Masasız siparişte müşteri adı ve kanal ortada basılır.
        if (m.TableName is null)
        {
            // The Where filter drops null or empty entries, so the line may show only the name,
            // only the channel, or nothing.
            string[] client = [ShortName(m.CustomerName)!, m.Channel?.Trim()!];
            string who = string.Join(" · ",
                client.Where(s => !string.IsNullOrEmpty(s)));
            if (who.Length > 0)
                d.Center(who, true, TextSize.DoubleHeight);
        }

        // Garson solda, saat sağda.
        d.Columns(m.WaiterName is null ? string.Empty : t.Waiter + ": " + m.WaiterName,
                  Fmt.Time(m.CreatedAt));
        // Only the first 10 characters of the formatted date-time are kept here.
        if (m.CheckNo != null)
            d.Columns(t.Check + ": " + m.CheckNo, Fmt.DateTime(m.CreatedAt)[..10]);

        d.Separator('=');

        // ders/bölüm değiştiğinde ortalı "-- ADI --" ayracı basılır
        string? currentCourse = null;
        foreach (KitchenItem it in m.Items)
        {
            // A header is printed only when the course is non-empty and differs from the last one
            // printed. Courseless items leave currentCourse unchanged, and interleaved courses
            // print their header again each time.
            if (it.Course is { Length: > 0 } && it.Course != currentCourse)
            {
                currentCourse = it.Course;
                d.Text("-- " + currentCourse.ToUpper(Fmt.Tr) + " --",
                       TextAlign.Center, true);
            }

            string qtyName = Fmt.Quantity(it.Quantity) + " x " + it.Name;
            if (it.IsComplimentary)
                qtyName = $"[{t.Complimentary}] " + qtyName;
            // Void items are printed reversed and double height with the void label in front, so
            // they differ from normal bold lines.
            if (it.IsVoid)
            {
                d.Text(t.Void + ": " + qtyName, TextAlign.Left, true,
                       TextSize.DoubleHeight, true);
                // iptal nedeni alt satırda
                if (it.VoidReason is { Length: > 0 })
                    d.Text("   (" + it.VoidReason + ")", TextAlign.Left);
            }
            else
                d.Text(qtyName, bold: true, size: TextSize.DoubleHeight);
            foreach (string mod in it.Modifiers)
                d.Text("   + " + mod, size: TextSize.DoubleHeight);
            if (it.Note is { Length: > 0 })
                d.Text("   " + t.Note + ": " + it.Note, bold: true,
                       size: TextSize.DoubleHeight);
        }

        d.Separator('=');
        if (m.TicketNote is not null)
            d.Text(t.Note + ": " + m.TicketNote, bold: true, size: TextSize.DoubleHeight);
        // The beep comes before the cut, at the end of the ticket.
        return d.Beep().Cut();
    }
}
