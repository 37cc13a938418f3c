/*
 * Builds a non-fiscal courier ticket as a PrintDocument from a DeliveryTicketModel, writing
 * sections top to bottom in a fixed order. The order is: optional reprint stamp, channel header
 * and order number, order/time line, customer block, item table, discounts, total and payment
 * status, note, courier line, optional location QR, and the two non-fiscal sentences before the
 * cut. Labels come from the supplied ReceiptLabels, or the Turkish set when none is passed. The
 * payment status decides whether the amount is stamped as something to collect at the door.
 */
using System.Globalization;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

// Kurye / paket teslimat fişi. Mali fiş değildir: altına
// "MALİ DEĞERİ YOKTUR" ve "ÖKC fişi yerine geçmez" cümleleri basılır.
public static class DeliveryTicketTemplate
{
    // Teslimat konumu için harita arama adresi.
    public static string LocationUrl(double latitude, double longitude) =>
        string.Create(CultureInfo.InvariantCulture,
                      $"https://www.google.com/maps/search/?api=1&query={latitude:0.######},{longitude:0.######}");

    /// <summary>
    /// The product column uses width 0, which the bill template marks as flexible, so it takes the
    /// space left after the 5-wide quantity and 10-wide amount columns, both right-aligned.
    /// </summary>
    private static readonly TableColumn[] Cols =
    [
        new(0),
        new(5, TextAlign.Right),
        new(10, TextAlign.Right),
    ];

    public const string NoFiscalValue = "MALİ DEĞERİ YOKTUR";
    public const string NotFiscalReceipt = "ÖKC fişi yerine geçmez";

    // yeniden basım damgası
    public const string ReprintTitle = "YENİDEN BASIM";

    // kurye adı yoksa imza için boş bırakılan satır
    private const string BlankCourier = "......................";

    public static PrintDocument Build(DeliveryTicketModel m,
                                      ReceiptLabels? labels = null)
    {
        ReceiptLabels t = labels ?? ReceiptLabels.Turkish;         // ← seçili dil
        // The document title joins channel and channel order number with a space, so a null
        // ChannelOrderNo leaves just the channel and a trailing space.
        var d = new PrintDocument(m.Channel + " " + m.ChannelOrderNo);

        if (m.IsReprint)                                           // yeniden basım damgası
            d.Text(ReprintTitle, TextAlign.Center, true, reverse: true);

        d.Center(m.Channel.ToUpper(Fmt.Tr), true, TextSize.Double);             // kanal
        if (m.ChannelOrderNo is not null)
            d.Center("#" + m.ChannelOrderNo, true, TextSize.DoubleHeight);
        // With no OrderNo the left cell is empty, but the creation time is still printed on the
        // right.
        d.Columns(m.OrderNo is null ? string.Empty : t.Order + ": " + m.OrderNo,
                  Fmt.DateTime(m.CreatedAt));
        if (m.EstimatedDelivery is { } eta)
            d.Columns("Teslim:", Fmt.Time(eta), true);
        d.Separator('-');

        // müşteri bloğu: ad + [telefon] + adres + [adres notu]
        d.Text(t.Customer + ": " + m.CustomerName, bold: true);
        if (m.Phone is not null)
            d.Text(t.Phone + ": " + m.Phone, bold: true,
                   size: TextSize.DoubleHeight);
        d.Text(t.Address + ": " + m.Address);
        if (m.AddressNote is not null)
            d.Text(t.AddressNote + ": " + m.AddressNote);

        d.Separator('-');
        d.BoldRow(Cols, [t.Product, t.Quantity, t.Amount]);
        foreach (BillLine l in m.Lines)
        {
            d.Row(Cols, [l.Name, Fmt.Quantity(l.Quantity),
                l.IsComplimentary ? t.Complimentary : Fmt.Money(l.EffectiveTotal)]);
            foreach (string mod in l.Modifiers)
                d.Text("  + " + mod);
        }
        d.Separator('-');
        foreach (AmountLine dc in m.Discounts)
            d.Columns(dc.Label, "-" + Fmt.Money(dc.Amount));
        // A supplied Total is used as is; otherwise it is lines minus discounts, e.g. lines of
        // 120.00 and 30.00 with a 15.00 discount give 135.00. In both cases the discount lines
        // above are still printed.
        decimal total = m.Total ?? m.Lines.Sum(x => x.EffectiveTotal)
                                 - m.Discounts.Sum(x => x.Amount);
        // ödeme durumu satırı; kapıda tahsil edilecekse ters basılır
        (string payLine, bool collect) = m.PaymentStatus switch
        {
            DeliveryPaymentStatus.PaidOnline        => (t.Paid + " (Online)", false),
            DeliveryPaymentStatus.CashOnDelivery    => ("KAPIDA NAKİT", true),
            DeliveryPaymentStatus.CardOnDelivery    => ("KAPIDA KART", true),
            DeliveryPaymentStatus.Paid              => (t.Paid, false),
            DeliveryPaymentStatus.OnDelivery        => ("KAPIDA ÖDEME", true),
            _                                       => ("KAPIDA YEMEK KARTI", true),
        };
        // The total is printed double height. The payment line is printed in reverse only when
        // collect is true, so door payments stand out from prepaid ones.
        d.Columns(t.Total, Fmt.Money(total) + " " + t.Currency, true,
                  TextSize.DoubleHeight)
         .Text(payLine + (m.PaymentDetail is null ? string.Empty
                    : " - " + m.PaymentDetail),
               TextAlign.Center, true, reverse: collect);      // ters damga
        // For door payments the same total is repeated under the to-collect label so the courier
        // sees the amount to take.
        if (collect)
            d.Columns(t.ToCollect, Fmt.Money(total) + " " + t.Currency, true,
                      TextSize.DoubleHeight);
        if (m.Note is not null)
            d.Separator('-').Text(t.Note + ": " + m.Note, bold: true,
                                  size: TextSize.DoubleHeight);
        // With no courier name a dotted blank is printed so a name or signature can be written by
        // hand.
        d.Text(t.Courier + ": " + (m.CourierName ?? BlankCourier));
        // konum varsa harita QR'i basılır
        if (m.Latitude is { } lat && m.Longitude is { } lon)
            d.Separator('-').Qr(LocationUrl(lat, lon)).Center(t.ScanForLocation);

        d.Separator('-')
         .Center(NoFiscalValue, true)
         .Center(NotFiscalReceipt);
        // Cut returns the document, so the finished ticket is returned in one step.
        return d.Cut();
    }
}
