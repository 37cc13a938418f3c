/*
 * Renders a fiscal receipt as a fixed-width text preview and returns its total and VAT breakdown.
 * Every amount comes from FiscalMath. Render and Totals both pass each line to ComputeTotals with
 * a null department number. Each row pairs left text with a right-aligned amount through Two. A
 * line or receipt discount row appears only when its computed amount is positive.
 */
using System.Globalization;
using System.Text;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Localization;

namespace Galvotec.Pos.Server.Promotions;

public static class ReceiptPreview
{
    /// <summary>
    /// All numbers in the preview are formatted with this culture.
    /// </summary>
    private static readonly CultureInfo tr = ServerText.Culture;

    public static string Render(FiscalReceipt receipt, int width = 42)
    {
        var sb = new StringBuilder();
        var rule = new string('-', width);
        sb.AppendLine(Center(ServerText.Current.PromoPrevTitle, width));
        sb.AppendLine(Center(ServerText.Current.PromoPrevTest, width));
        sb.AppendLine(rule);
        foreach (var line in receipt.Lines)
        {
            var gross = FiscalMath.LineGross(line);
            var head = line.Quantity == 1 ? line.Name : ServerText.Current.PromoPrevLineFmt(line.Name, line.Quantity.ToString(tr));
            // The gross shown is before the line discount, followed by the VAT rate with two or
            // three decimals.
            sb.AppendLine(Two(head, Amount(gross) + " " + line.VatRate.ToString("0.00#", tr), width));
            var discount = FiscalMath.AdjustmentAmount(gross, line.Discount);
            if (discount > 0) sb.AppendLine(Two("  " + (line.Discount?.Label ?? ServerText.Current.PromoPrevDiscount), "- " + Amount(discount), width));
        }
        var totals = FiscalMath.ComputeTotals([.. receipt.Lines.Select(l => (l, (int?)null))], receipt.ReceiptDiscount, receipt.Payments);
        // The subtotal is the sum of line amounts after line discounts, and the receipt discount
        // is computed against it.
        var subtotal = receipt.Lines.Sum(FiscalMath.LineNet);
        sb.AppendLine(rule);
        sb.AppendLine(Two(ServerText.Current.PromoPrevSubtotal, Amount(subtotal), width));
        var receiptDiscount = FiscalMath.AdjustmentAmount(subtotal, receipt.ReceiptDiscount);
        if (receiptDiscount > 0) sb.AppendLine(Two(receipt.ReceiptDiscount?.Label ?? ServerText.Current.PromoPrevDiscount, "- " + Amount(receiptDiscount), width));
        foreach (var vat in totals.VatBreakdown)
            sb.AppendLine(Two($"  %{vat.Rate.ToString("0.00#", tr)} " + ServerText.Current.PromoPrevVat + " " + Amount(vat.NetAmount), Amount(vat.VatAmount), width));
        sb.AppendLine(Two(ServerText.Current.PromoPrevTotal, Amount(totals.Total), width));
        foreach (var footer in receipt.FooterLines) sb.AppendLine(footer);
        return sb.ToString();
    }

    public static (decimal Total, IReadOnlyList<FiscalVatTotalDto> VatTotals) Totals(FiscalReceipt receipt)
    {
        var totals = FiscalMath.ComputeTotals([.. receipt.Lines.Select(l => (l, (int?)null))], receipt.ReceiptDiscount, receipt.Payments);
        // Each VAT entry carries its gross amount, whereas the rendered preview shows the net
        // amount.
        var vatTotals = totals.VatBreakdown.Select(v => new FiscalVatTotalDto(v.Rate, v.DepartmentNo, v.GrossAmount, v.VatAmount)).ToList();
        return (totals.Total, vatTotals);
    }

    private static string Amount(decimal v) => v.ToString("0.00", tr);

    private static string Two(string left, string right, int width)
    {
        // Example: width 42 and a right part of 11 characters give pad 30, so the left text is cut
        // or padded to 30 characters, followed by a space and the right part.
        var pad = width - right.Length - 1;
        if (left.Length > pad) left = left[..Math.Max(0, pad)];
        return left.PadRight(pad) + " " + right;
    }

    /// <summary>
    /// Spare space is halved and rounded down for the left margin; text as wide as the width or
    /// wider is returned unchanged.
    /// </summary>
    private static string Center(string text, int width) => text.Length < width ? new string(' ', (width - text.Length) / 2) + text : text;
}
