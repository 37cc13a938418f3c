using System.Text;
using Galvotec.Pos.Contracts.Reports;

namespace Galvotec.Tests.Contracts;

public class ProductSalesReportTests
{
    private static readonly Guid Tea = Guid.NewGuid(), Ayran = Guid.NewGuid(), Water = Guid.NewGuid();
    private static readonly Guid Drinks = Guid.NewGuid();

    // Wednesday 3 January to Sunday 14 January 2024: two ISO weeks, the first one clipped.
    private static readonly DateOnly From = new(2024, 1, 3), To = new(2024, 1, 14);

    private static ProductSalesFact Fact(Guid id, string name, DateOnly day, decimal qty, decimal amount, decimal comp = 0m) =>
        new(id, name, Drinks, "İçecek", day, qty, amount, comp, 0m);

    private static readonly ProductSalesFact[] Facts =
    [
        Fact(Tea, "Çay", new(2024, 1, 3), 2, 20m),
        Fact(Tea, "Çay", new(2024, 1, 8), 3, 30m),
        Fact(Tea, "Çay", new(2024, 1, 20), 9, 90m),     // outside the range
        Fact(Ayran, "Ayran", new(2024, 1, 14), 1, 15m, comp: 1),
        Fact(Water, "Su", new(2024, 1, 5), 0, 0m),      // all zero
    ];

    [Fact]
    public void Builder_groups_sales_into_clipped_weeks_with_totals()
    {
        var report = ProductSalesReportBuilder.Build(From, To, Facts,
            new ProductSalesQuery { GroupBy = ProductSalesGrouping.Week });

        Assert.Equal(
            [new ProductSalesPeriodDto(From, new(2024, 1, 7), "2024 / 1. hafta"),
             new ProductSalesPeriodDto(new(2024, 1, 8), To, "2024 / 2. hafta")],
            report.Periods!);
        Assert.Equal(["Çay", "Ayran"], report.Lines.Select(l => l.ProductName));
        var tea = report.Lines[0];
        Assert.Equal((5m, 50m), (tea.Quantity, tea.Amount));
        Assert.Equal([new ProductSalesCellDto(2, 20m), new ProductSalesCellDto(3, 30m)], tea.Cells!);
        Assert.Equal("İçecek", tea.CategoryName);
        Assert.Equal(new ProductSalesTotalsDto(2, 6, 65m, 1, 0), report.Totals! with { Cells = null });
        Assert.Equal([new ProductSalesCellDto(2, 20m), new ProductSalesCellDto(4, 45m)], report.Totals!.Cells!);
    }

    [Fact]
    public void Builder_top_cut_keeps_totals_of_every_product()
    {
        var report = ProductSalesReportBuilder.Build(From, To, Facts,
            new ProductSalesQuery { Sort = ProductSalesSort.Amount, Ascending = true, Top = 1 });

        Assert.Equal(["Ayran"], report.Lines.Select(l => l.ProductName));
        Assert.Equal(2, report.Totals!.ProductCount);
        // Without a time grouping there are no period columns.
        Assert.Null(report.Periods);
        Assert.Null(report.Lines[0].Cells);
    }

    [Fact]
    public void Csv_writes_excel_safe_rows_with_period_columns_and_totals()
    {
        var line = new ProductSalesLineDto(Tea, "=cmd", 2.5m, 1234.5m, 0.5m, 1m, Drinks, "Bira;Şarap",
            [new ProductSalesCellDto(2.5m, 1234.5m)]);
        var report = new ProductSalesReportDto(new(2024, 1, 1), new(2024, 1, 31), [line], ProductSalesGrouping.Month,
            [new ProductSalesPeriodDto(new(2024, 1, 1), new(2024, 1, 31), "Ocak 2024")],
            new ProductSalesTotalsDto(1, 2.5m, 1234.5m, 0.5m, 1m, [new ProductSalesCellDto(2.5m, 1234.5m)]));

        Assert.Equal(
            "Ürün;Kategori;Adet;Ücretli adet;İkram adet;İptal adet;Tutar;Ocak 2024 adet;Ocak 2024 tutar\r\n" +
            "'=cmd;\"Bira;Şarap\";2,5;2;0,5;1;1234,5;2,5;1234,5\r\n" +
            "Toplam (1 ürün);;2,5;2;0,5;1;1234,5;2,5;1234,5\r\n",
            ProductSalesCsv.Build(report));
        Assert.Equal(Encoding.UTF8.GetPreamble(), ProductSalesCsv.ToBytes(report)[..3]);
        Assert.Equal("urun-satis-20240101-20240131.csv", ProductSalesCsv.FileName(report));
    }
}
