using System.Globalization;
using Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>The purchase order slip sent to a supplier: supplier, lines and totals.</summary>
public static class OrderSlipPdf
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static byte[] Create(PurchaseDraftDto slip, byte[]? logo)
    {
        var subtitle = new List<string>
        {
            $"Tedarikçi: {slip.SupplierName}" + (string.IsNullOrWhiteSpace(slip.SupplierTaxNumber) ? "" : $" · VKN {slip.SupplierTaxNumber}"),
            $"Tarih: {slip.BusinessDate.ToString("dd.MM.yyyy", Tr)}" + (slip.ExpectedDate is { } d ? $" · Teslim: {d.ToString("dd.MM.yyyy", Tr)}" : ""),
            $"Depo: {slip.WarehouseName}",
        };
        var builder = new PdfReportBuilder(new PdfBranding(slip.BusinessName ?? string.Empty, logo),
            $"Sipariş fişi {(string.IsNullOrWhiteSpace(slip.SlipNo) ? slip.Code : slip.SlipNo)}", subtitle);
        builder.Table(
            [new PdfColumn("#", 0.5), new PdfColumn("Ürün", 4), new PdfColumn("Miktar", 2, PdfAlign.Right),
             new PdfColumn("Birim fiyat", 1.5, PdfAlign.Right), new PdfColumn("Tutar", 1.5, PdfAlign.Right)],
            slip.Lines.OrderBy(l => l.LineNo).Select(l => new[]
            {
                l.LineNo.ToString(Tr), l.StockItemName, QuantityText(l),
                l.UnitPrice is { } p ? Money.Format(p) : "—",
                l.UnitPrice is null ? "—" : Money.Format(l.NetAmount + l.VatAmount),
            }),
            emptyText: "Fişte satır yok.");
        builder.KeyValues([("Ara toplam", Money.Format(slip.NetTotal)), ("KDV", Money.Format(slip.VatTotal)), ("Genel toplam", Money.Format(slip.GrossTotal))]);
        if (!string.IsNullOrWhiteSpace(slip.Note)) builder.Paragraph("Not: " + slip.Note, muted: true);
        return builder.Build();
    }

    /// <summary>"2 koli (24 adet)": the ordered quantity, and the stock quantity when the unit differs.</summary>
    public static string QuantityText(PurchaseDraftLineDto line)
    {
        var ordered = $"{line.Quantity.ToString("0.###", Tr)} {line.UnitLabel}".Trim();
        return line.Unit == line.StockUnit && line.ConversionId is null
            ? ordered
            : $"{ordered} ({StockUnits.FormatQuantity(line.StockQuantity, line.StockUnit)})";
    }
}
