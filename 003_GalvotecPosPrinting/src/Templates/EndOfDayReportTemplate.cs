/*
 * Builds the printable end-of-day report by appending sections in a fixed order to one fluent
 * PrintDocument. The order is header, sales, payments, VAT, cash drawer, counter top-ups, top
 * products, pre-order lists and excluded trial sales. The optional sections appear only when their
 * list is non-empty or their count is positive. The watermark is drawn both before and after the
 * body, and the report closes with an information-only banner and a cut. Most figures come
 * straight from the model; only the average check, payment total, cash difference, net top-up and
 * dismissed pre-order total are computed here.
 */
using System.Globalization;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// Gün sonu (Z benzeri, bilgi amaçlı) raporu.
///
/// Bilgi satırı olarak ÖKC Z numarasını <see cref="EndOfDayReportModel.FiscalZNo"/>
/// üzerinden taşır.
/// </summary>
public static class EndOfDayReportTemplate
{
    /// <summary>
    /// Column layout for the top-product rows, given in the same order as the name, quantity and
    /// amount cells passed to doc.Row.
    /// </summary>
    private static readonly TableColumn[] ProductCols =
    [
        new(0, TextAlign.Left), new(6, TextAlign.Right), new(11, TextAlign.Right)
    ];

    public static PrintDocument Build(EndOfDayReportModel m, ReceiptLabels? labels = null)
    {
        // Only the document title, payment total caption and closing banner come from labels; the
        // section titles and row captions are fixed Turkish text.
        var l = labels ?? ReceiptLabels.Turkish;
        var doc = new PrintDocument(l.EndOfDayTitle);
        BillReceiptTemplate.ReportWatermark(doc, m.Watermark);
        doc.Center(m.BusinessName, bold: true, size: TextSize.DoubleHeight)
           .Center(l.EndOfDayTitle, bold: true, size: TextSize.Double)
           .Center(m.BusinessDate.ToString("dd.MM.yyyy", Fmt.Tr));
        // Each header row is printed only when its model value is present.
        if (m.OpenedAt is { } openedAt) doc.Columns("Açılış:", Fmt.DateTime(openedAt));
        if (m.ClosedAt is { } closedAt) doc.Columns("Kapanış:", Fmt.DateTime(closedAt));
        if (m.ClosedBy is not null) doc.Columns("Kapatan:", m.ClosedBy);
        if (m.FiscalZNo is { } zNo)
            doc.Columns("ÖKC Z No:", zNo.ToString(CultureInfo.InvariantCulture));

        Section(doc, "SATIŞ");
        // Discount and cash-out get a literal "-" prepended. The average check is NetSales divided
        // by CheckCount, rounded to 2 places away from zero, e.g. 1000 / 3 = 333.33. Zero checks
        // print 0 instead of dividing by zero.
        doc.Columns("Brüt satış", Fmt.Money(m.GrossSales))
           .Columns("İndirim", "-" + Fmt.Money(m.DiscountTotal))
           .Columns("İkram", Fmt.Money(m.ComplimentaryTotal))
           .Columns("Net satış", Fmt.Money(m.NetSales), bold: true)
           .Columns("Adisyon sayısı", m.CheckCount.ToString(CultureInfo.InvariantCulture))
           .Columns("Kişi sayısı", m.GuestCount.ToString(CultureInfo.InvariantCulture))
           .Columns(
               "Ortalama adisyon",
               Fmt.Money(m.CheckCount == 0 ? 0m : decimal.Round(m.NetSales / m.CheckCount, 2, MidpointRounding.AwayFromZero)))
           .Columns($"İptal ({m.VoidCount})", Fmt.Money(m.VoidTotal));

        Section(doc, "ÖDEMELER");
        foreach (var line in m.Payments)
            doc.Columns(line.Label, Fmt.Money(line.Amount));
        // The total is summed from the same Payments lines printed above rather than read from a
        // model field, so it always matches them; an empty list prints 0.
        doc.Columns(l.Total, Fmt.Money(m.Payments.Sum(p => p.Amount)), bold: true);

        if (m.VatBreakdown.Count > 0)
        {
            Section(doc, "KDV");
            foreach (var line in m.VatBreakdown)
                doc.Columns($"{Fmt.Percent(line.Rate)} matrah {Fmt.Money(line.BaseAmount)}", Fmt.Money(line.VatAmount));
        }

        Section(doc, "KASA");
        doc.Columns("Açılış bakiyesi", Fmt.Money(m.CashOpening))
           .Columns("Nakit satış", Fmt.Money(m.CashSales))
           .Columns("Giriş", Fmt.Money(m.CashIn))
           .Columns("Çıkış", "-" + Fmt.Money(m.CashOut))
           .Columns("Kasada olması gereken", Fmt.Money(m.CashExpected), bold: true);
        if (m.CashCounted is { } counted)
        {
            doc.Columns("Sayılan", Fmt.Money(counted));
            // The difference is counted minus expected, e.g. 1050 - 1000 = 50 prints "+50"; only
            // positive values get an explicit "+", and zero prints unsigned.
            var diff = counted - m.CashExpected;
            doc.Columns("Fark", (diff > 0 ? "+" : string.Empty) + Fmt.Money(diff), bold: true);
        }

        // The section appears if there were any top-ups or any top-up voids.
        if (m.CounterTopUpCount > 0 || m.CounterTopUpVoidCount > 0)
        {
            Section(doc, "TEZGAH BAKİYE YÜKLEME");
            doc.Columns($"Nakit ({m.CounterTopUpCount})", Fmt.Money(m.CounterTopUpCash))
               .Columns("Kart", Fmt.Money(m.CounterTopUpCard));
            if (m.CounterTopUpVoidCount > 0)
                doc.Columns($"İptal ({m.CounterTopUpVoidCount})",
                    "-" + Fmt.Money(m.CounterTopUpVoidedCash + m.CounterTopUpVoidedCard));
            // Net is cash + card minus both voided amounts, e.g. 500 + 300 - 100 - 0 = 700.
            doc.Columns("Net yükleme",
                    Fmt.Money(m.CounterTopUpCash + m.CounterTopUpCard
                        - m.CounterTopUpVoidedCash - m.CounterTopUpVoidedCard),
                    bold: true)
               .Text("Avanstır, satış değildir; nakit kısmı kasa girişine dahildir.");
        }

        if (m.TopProducts.Count > 0)
        {
            Section(doc, "ÇOK SATANLAR");
            foreach (var product in m.TopProducts)
                doc.Row(ProductCols, [product.Name, Fmt.Quantity(product.Quantity), Fmt.Money(product.Amount)]);
        }

        if (m.UntransferredPreOrders.Count > 0)
        {
            Section(doc, "AKTARILMAMIŞ ÖN SİPARİŞ");
            // A non-empty table name is joined before the customer name with " · "; otherwise only
            // the customer name is shown.
            foreach (var pre in m.UntransferredPreOrders)
                doc.Columns(
                    pre.TableName is { Length: > 0 } table ? $"{table} · {pre.CustomerName}" : pre.CustomerName,
                    Fmt.Money(pre.EstimatedTotal));
            doc.Text("Müşteri geldi, ön sipariş hiçbir adisyona eklenmedi. Servis edildiyse hesaba girmedi.");
        }

        if (m.DismissedPreOrders.Count > 0)
        {
            Section(doc, "HESABA EKLENMEYEN ÖN SİPARİŞ");
            foreach (var pre in m.DismissedPreOrders)
            {
                doc.Columns(
                    pre.TableName is { Length: > 0 } table ? $"{table} · {pre.CustomerName}" : pre.CustomerName,
                    Fmt.Money(pre.EstimatedTotal));
                // A missing reason or approver prints "-".
                doc.Text($"  Neden: {pre.Reason ?? "-"}");
                doc.Text($"  Onay: {pre.ApprovedBy ?? "-"} · {(pre.WasSentToKitchen ? "Mutfağa gitti" : "Mutfağa gitmedi")}");
            }
            // The caption carries the entry count and the amount sums every EstimatedTotal in the
            // list.
            doc.Columns($"Toplam ({m.DismissedPreOrders.Count})",
                Fmt.Money(m.DismissedPreOrders.Sum(p => p.EstimatedTotal)), bold: true);
        }

        if (m.ExcludedTrialSaleCount > 0)
        {
            Section(doc, "DENEME DÖNEMİ SATIŞLARI");
            doc.Columns($"Rapora katılmadı ({m.ExcludedTrialSaleCount})", Fmt.Money(m.ExcludedTrialSaleTotal))
               .Text("Mali kayıt değildir; Z raporuna karışmaz.");
        }

        doc.Separator('=')
           .Center(l.InformationOnly, bold: true);
        // The watermark is repeated after the body so it frames the whole report.
        BillReceiptTemplate.ReportWatermark(doc, m.Watermark);
        return doc.Cut();
    }

    /// <summary>
    /// Every section starts with a '=' separator followed by its bold title.
    /// </summary>
    private static void Section(PrintDocument doc, string title) =>
        doc.Separator('=').Text(title, bold: true);
}
