using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

// Müşteri adisyonu (hesap dökümü): hesabın satırlarından, tutar dökümünden,
// ödemelerden ve varsa bölüşmelerden üretilir. Mali fiş değildir.
public static class BillReceiptTemplate
{
    private static readonly TableColumn[] Cols =
    {
        new(0),                                // ürün — esnek
        new(5, TextAlign.Right),              // miktar
        new(10, TextAlign.Right),             // tutar
    };

    /// <summary>
    /// When m.Total is given it is printed as the grand total as is; otherwise the total is
    /// subtotal minus discounts plus service charge, e.g. 500 - 50 + 25 = 475.
    /// </summary>
    public static PrintDocument Build(BillReceiptModel m, ReceiptLabels? labels = null)
    {
        ReceiptLabels t = labels ?? ReceiptLabels.Turkish;         // ← seçili dil
        var d = new PrintDocument(t.BillTitle);

        Watermark(d, m.Watermark);                                 // üstte bir kez
        if (m.Logo is { } lg)                                      // ESC/POS logosu
            d.Image(lg, TextAlign.Center).Feed();
        var blockSeen = new HashSet<string>();                     // aynı yazı tek kez
        if (FirstSeen(blockSeen, m.BusinessName))
            d.Center(m.BusinessName);
        foreach (var bl in m.BusinessLines)
            if (FirstSeen(blockSeen, bl))
                d.Center(bl);
        d.Feed()
         .Center(m.Title ?? t.BillTitle)
         .Separator();
        if (m.TableName != null || m.CheckNo != null)
            d.Columns(m.TableName is null ? string.Empty
                        : TablePlace(t.Table, m.TableName),
                      m.CheckNo is null ? string.Empty : t.Check + ": " + m.CheckNo);
        if (m.WaiterName != null || m.GuestCount != null)
            d.Columns(m.WaiterName is null ? string.Empty : t.Waiter + ": " + m.WaiterName,
                      m.GuestCount is null ? string.Empty : $"{t.Guests}: {m.GuestCount}");
        d.Columns(t.Date + ":", Fmt.DateTime(m.PrintedAt))
         .Separator();

        // ürünler — iade (negatif) satır ve ikram dahil
        d.Row(Cols, [t.Product, t.Quantity, t.Amount]);
        foreach (BillLine l in m.Lines)
        {
            d.Row(Cols, [
                l.Name,
                Fmt.Quantity(l.Quantity),
                l.IsComplimentary ? t.Complimentary : Fmt.Money(l.EffectiveTotal)]);
            foreach (string mod in l.Modifiers)
                d.Text("  + " + mod, TextAlign.Left);
        }
        d.Separator();

        // tutar döküm satırları
        decimal subtotal = m.Lines.Sum(x => x.EffectiveTotal);
        // The ?? binds looser than - and +, so a given Total replaces the whole sum; discounts are
        // subtracted and the service charge added only when Total is null.
        decimal grand = m.Total ?? subtotal - m.Discounts.Sum(x => x.Amount)
                        + (m.ServiceCharge?.Amount ?? 0);
        // The subtotal line is printed only when something changes it, so a bill without discounts
        // or service charge shows just the grand total.
        if (m.Discounts.Count > 0 || m.ServiceCharge != null)
        {
            d.Columns(t.Subtotal, Fmt.Money(subtotal));
            foreach (AmountLine dc in m.Discounts)
                d.Columns(dc.Label, "-" + Fmt.Money(dc.Amount));
            if (m.ServiceCharge is { } sc)
                d.Columns(sc.Label, Fmt.Money(sc.Amount));
        }
        if (m.VatBreakdown.Count > 0)
        {
            d.Text(t.VatInfoTitle);
            foreach (VatLine v in m.VatBreakdown)
                d.Columns($"  {t.Vat} {Fmt.Percent(v.Rate)} "
                          + $"({Fmt.Money(v.BaseAmount)})",
                          Fmt.Money(v.VatAmount));
        }
        d.Separator('=')
         .GrandTotal(t.GrandTotal, Fmt.Money(grand) + " " + t.Currency)
         .Separator('=');

        // kişi başı / bölüşme
        if (m.ShowPerPerson && m.GuestCount is { } n && n > 1 && grand > 0)
            d.Center(string.Format(Fmt.Tr, t.PerPersonFormat, n, Fmt.Money(Math.Round(
                grand / n, 2, MidpointRounding.AwayFromZero))));
        if (m.SplitParts.Count > 0)
        {
            d.Feed().Text(t.SplitTitle + ":");
            foreach (AmountLine s in m.SplitParts)
                d.Columns("  " + s.Label, Fmt.Money(s.Amount));
        }

        // ödemeler ve kalan tutar
        if (m.Payments.Count > 0)
        {
            d.Feed().Text(t.PaymentsTitle + ":");
            foreach (AmountLine p in m.Payments)
                d.Columns("  " + p.Label, Fmt.Money(p.Amount));
            // Payments above the total give a negative remainder, which is not printed; no change
            // line is shown.
            decimal rest = grand - m.Payments.Sum(p => p.Amount);
            if (rest > 0)
                d.Columns(t.Remaining, Fmt.Money(rest));
        }

        d.Separator();
        // aynı cümle iki farklı alandan (ThankYouNote ve FooterLines'taki bir
        // eleman) gelebilir — kimliğe indirip tek sefer bas.
        var footerSeen = new HashSet<string>();
        // The thank-you note is checked before the footer lines, so when both carry the same
        // sentence it prints in the note's place.
        if (!string.IsNullOrWhiteSpace(m.ThankYouNote) && FirstSeen(footerSeen, m.ThankYouNote))
            d.Center(m.ThankYouNote.Trim());
        foreach (string f in m.FooterLines)
            if (FirstSeen(footerSeen, f))
                d.Center(f);

        // müşteri WiFi'si; adı varsa satır basılır, şifre varsa altına eklenir
        if (!string.IsNullOrWhiteSpace(m.WifiName))
        {
            d.Feed().Center(string.Format(Fmt.Tr, t.WifiFormat, m.WifiName.Trim()));
            if (!string.IsNullOrWhiteSpace(m.WifiPassword))
                d.Center(string.Format(Fmt.Tr, t.WifiPasswordFormat,
                    m.WifiPassword.Trim()));
        }

        // sadakat QR'i
        if (m.LoyaltyQrData is { } lq)
            d.Feed().Qr(lq).Center(t.LoyaltyQrCaption);

        // değerlendirme QR'i
        if (m.ReviewQrData is { } rq)
            d.Feed().Qr(rq).Center(t.ReviewQrCaption);

        // genel QR ve varsa alt yazısı
        if (m.QrData is { } q)
        {
            d.Feed().Qr(q);
            if (m.QrCaption is { } qc)
                d.Center(qc);
        }

        d.Feed()
         .Center(t.NonFiscalNotice);
        // The watermark prints at the top and again at the bottom so a torn-off part of the slip
        // still carries it.
        Watermark(d, m.Watermark);                   // altta bir kez daha
        d.Cut();
        return d;
    }

    // Aynı yazı iki farklı yerden (ad + adres satırı, footer + teşekkür vb.)
    // gelebiliyor — harf ve rakam dışındaki karakterler yoksayılıp
    // büyük/küçük harf fark etmeden kimliğe indirilir, yalnız ilk geçişte basılır.
    internal static bool FirstSeen(HashSet<string> seen, string text)
    {
        // The key keeps only letters and digits, lower-cased with Turkish rules, so "Masa 9!" and
        // "masa9" count as the same text and only the first is printed.
        string key = new string([.. (text ?? string.Empty).Where(char.IsLetterOrDigit)]).ToLower(Fmt.Tr);
        // A text with no letters or digits (e.g. "---") gives an empty key; it is always printed
        // unless empty or null, and never recorded in the set.
        return key.Length == 0 ? !string.IsNullOrEmpty(text) : seen.Add(key);
    }

    // Yer adına yalnız gerektiğinde önek koy: "Masa 9" zaten masayı belirtir —
    // "Masa: Masa 9" çift gösterim olur.
    internal static string TablePlace(string label, string name) =>
        name.StartsWith(label + " ", true, Fmt.Tr) ? name : label + ": " + name;

    // Filigran: yıldız ayraçlar arasında büyük harfle; " — " satır sonuna çevrilir.
    internal static void Watermark(PrintDocument d, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Each " — " in the text becomes its own centred line.
        d.Separator('*')
            .Center(text.ToUpper(Fmt.Tr).Replace(" — ", "\n"))
            .Separator('*');
    }

    internal static void ReportWatermark(PrintDocument d, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        d.Separator('*')
            .Center(text.ToUpper(Fmt.Tr), true, size: TextSize.DoubleHeight)
            .Separator('*');
    }
}
