using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Tests.Fiscal;

/// <summary>The rules the receipt, cancel and return jobs rest on.</summary>
public sealed class FiscalRulesTests
{
    [Fact]
    public void Rounding_takes_midpoints_away_from_zero()
    {
        Assert.Equal((2.35m, -2.35m), (FiscalMath.Round(2.345m), FiscalMath.Round(-2.345m)));
    }

    [Fact]
    public void Receipt_discount_is_split_over_vat_groups_with_the_remainder_on_the_first_largest()
    {
        var lines = new[] { 1m, 10m, 20m }.Select(rate =>
            (new FiscalLine { Name = "Ürün", UnitPrice = 10m, VatRate = rate }, (int?)null));

        var totals = FiscalMath.ComputeTotals(lines, FiscalAdjustment.Amount(10m));

        Assert.Equal([6.66m, 6.67m, 6.67m], totals.VatBreakdown.Select(v => v.GrossAmount));
        Assert.Equal([0.07m, 0.61m, 1.11m], totals.VatBreakdown.Select(v => v.VatAmount));
        Assert.Equal((20m, 10m, 1.79m), (totals.Total, totals.DiscountTotal, totals.VatTotal));
    }

    [Fact]
    public void Line_discount_never_exceeds_the_line()
    {
        var line = new FiscalLine { Name = "Pasta", UnitPrice = 30m, VatRate = 10m, Discount = FiscalAdjustment.Amount(50m) };
        Assert.Equal(0m, FiscalMath.LineNet(line));
    }

    [Theory]
    [InlineData("10000000146", true)]
    [InlineData("10000000147", false)]
    [InlineData("1234567890", true)]
    [InlineData("1234567891", false)]
    [InlineData("01234567890", false)]
    public void Tax_id_check_digits_are_verified(string taxId, bool valid)
    {
        Assert.Equal(valid, TaxIdValidator.IsValid(taxId));
    }

    [Fact]
    public void Return_lines_match_sale_lines_by_position_then_by_unique_name()
    {
        FiscalSaleLine Line(long id, string name) => new() { ItemId = id, Name = name, Quantity = 1 };
        FiscalReturnLine Return(string name, int? index = null) =>
            new() { Name = name, Quantity = 1, UnitPrice = 15m, Amount = 15m, ItemIndex = index };
        var sale = new[] { Line(11, "Çay"), Line(12, "Çay"), Line(13, "Tatlı") };
        var used = new HashSet<long>();

        Assert.Equal(13, PavoFiscalAdapter.MatchReturnLine(Return("Tatlı"), sale, used)?.ItemId);
        used.Add(13);
        Assert.Null(PavoFiscalAdapter.MatchReturnLine(Return("Çay"), sale, used));
        Assert.Equal(12, PavoFiscalAdapter.MatchReturnLine(Return("Çay", 1), sale, used)?.ItemId);
        used.Add(12);
        Assert.Equal(11, PavoFiscalAdapter.MatchReturnLine(Return("Çay", 1), sale, used)?.ItemId);
        Assert.Null(PavoFiscalAdapter.MatchReturnLine(Return("Tatlı"), sale, used));
    }

    [Fact]
    public void Cancelled_sale_counts_as_reversed_only_when_each_payment_type_is_covered()
    {
        FiscalSalePayment Paid(FiscalPaymentType type, decimal amount, long id) =>
            new() { Type = type, Amount = amount, PaymentId = id, Completed = true };
        FiscalSalePayment Reversal(FiscalPaymentType type, decimal amount, long? related = null) =>
            new() { Type = type, Amount = amount, IsReversal = true, Completed = true, RelatedPaymentId = related };
        FiscalSaleInfo Sale(params FiscalSalePayment[] rows) =>
            new() { SaleKey = "S1", State = FiscalSaleState.Cancelled, Payments = rows };

        var byMarker = Sale(Paid(FiscalPaymentType.Card, 100m, 1), Reversal(FiscalPaymentType.Card, 100m, related: 1));
        var cashForCard = Sale(Paid(FiscalPaymentType.Card, 100m, 1), Reversal(FiscalPaymentType.Cash, 100m));
        var partly = Sale(Paid(FiscalPaymentType.Cash, 50m, 1), Paid(FiscalPaymentType.Card, 70m, 2), Reversal(FiscalPaymentType.Cash, 50m));

        Assert.True(FiscalSaleChecks.AllCollectionsReversed(byMarker));
        Assert.False(FiscalSaleChecks.AllCollectionsReversed(cashForCard));
        Assert.Equal(70m, Assert.Single(FiscalSaleChecks.Unreversed(partly)).Amount);
    }

    [Fact]
    public void One_reversal_without_a_payment_id_clears_only_one_of_two_equal_collections()
    {
        var sale = new FiscalSaleInfo
        {
            SaleKey = "S1", State = FiscalSaleState.Cancelled,
            Payments =
            [
                new() { Type = FiscalPaymentType.Card, Amount = 50m, PaymentId = 1, Completed = true },
                new() { Type = FiscalPaymentType.Card, Amount = 50m, PaymentId = 2, Completed = true },
                new() { Type = FiscalPaymentType.Card, Amount = 50m, IsReversal = true, Completed = true },
            ],
        };

        Assert.Equal(2, Assert.Single(FiscalSaleChecks.Unreversed(sale)).PaymentId);
        Assert.False(FiscalSaleChecks.AllCollectionsReversed(sale));
    }

    [Fact]
    public void Pavo_pending_sales_are_read_from_a_plain_array()
    {
        var pending = PavoProtocol.ToPendingSales(
            new JsonArray(new JsonObject { ["OrderNo"] = "S1", ["TotalPrice"] = 120m, ["RefererApp"] = "Lokmo" }), "Lokmo");

        var sale = Assert.Single(pending);
        Assert.Equal(("S1", 120m, true), (sale.OrderNo, sale.Total, sale.FromLokmo));
    }
}
