using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.ViewModels.Reports;

namespace Galvotec.Pos.Desktop.Domain.Pdf;

public static partial class ExecReportPdfs
{
    /// <summary>Ürün performansı: en çok ciro yapanlar, kategori payları, menü mühendisliği ve ürün tablosu.</summary>
    public static PdfReportBuilder Products(ProductPerformanceDto? d, ExecPdfContext ctx)
    {
        var b = Create(ctx, "Ürün Performansı", coverage: true);
        if (d is null) return b.Paragraph("Bu dönem için veri yok.", muted: true);
        var c = d.Currency;
        b.BarList("En çok ciro", d.TopRevenue.Select(r =>
            new PdfBar(r.Name, r.NetSales, M(r.NetSales, c), Pct(r.SharePercent))).ToList());
        b.BarList("Kategori payı", d.Categories.Select(x =>
            new PdfBar(x.Name, x.NetSales, M(x.NetSales, c), Pct(x.SharePercent))).ToList());
        if (d.MenuEngineering.Available)
        {
            IReadOnlyList<string> Names(MenuClass k) => d.ClassifiedProducts.Where(p => p.Class == k).Select(p => p.Name).ToList();
            b.Quadrants(
            [
                ("Yıldız", "Çok satıyor, kârı yüksek", Names(MenuClass.Star), PdfTone.Good),
                ("Sadık", "Çok satıyor, kârı düşük", Names(MenuClass.Plowhorse), PdfTone.Warn),
                ("Bilmece", "Az satıyor, kârı yüksek", Names(MenuClass.Puzzle), PdfTone.Info),
                ("Zayıf", "Az satıyor, kârı düşük", Names(MenuClass.Dog), PdfTone.Bad),
            ]);
        }
        var columns = new List<PdfColumn>
        {
            new("Ürün", 3), new("Kategori", 2), new("Adet", 1, PdfAlign.Right),
            new("Ciro", 2, PdfAlign.Right), new("Pay", 1, PdfAlign.Right),
        };
        if (d.HasCostAccess) columns.Add(new("Kâr", 2, PdfAlign.Right));
        b.Table(columns, d.Rows.Select(r =>
        {
            var cells = new List<string> { r.Name, r.CategoryName ?? "—", N(r.Quantity), M(r.NetSales, c), Pct(r.SharePercent) };
            if (d.HasCostAccess) cells.Add(r.Profit is { } p ? M(p, c) : "—");
            return cells.ToArray();
        }).ToList(), "Bu dönemde satış yok.");
        return b;
    }
}
