/*
 * Builds a non-fiscal receipt for a balance top-up or for voiding one, with IsVoid switching the
 * title, the heading, the amount caption and the body rows. Header lines are deduplicated against
 * the business name and each other through a shared set. The footer lines are followed by the two
 * fixed non-fiscal notices and a cut.
 */
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// Bakiye yükleme / avans makbuzu ve yükleme iptali.
///
/// <para>
/// Avanstır: harcandığında fiş kesilir.
/// </para>
/// </summary>
public static class LoyaltyTopUpReceiptTemplate
{
    /// <summary>Bakiye belgesi mali satış fişi değildir.</summary>
    public const string NonFiscalNotice =
        "Bu belge mali değeri olan satış fişi değildir; yasal fiş harcama anında düzenlenir.";

    public const string Title = "BAKİYE YÜKLEME / AVANS MAKBUZU";
    public const string VoidTitle = "BAKİYE YÜKLEME İPTAL MAKBUZU";

    public static PrintDocument Build(LoyaltyTopUpReceiptModel m, ReceiptLabels? labels = null)
    {
        var l = labels ?? ReceiptLabels.Turkish;
        var doc = new PrintDocument(m.IsVoid ? VoidTitle : Title);

        // ── Üstbilgi ────────────────────────────────────────────────────────
        doc.Center(m.BusinessName, bold: true, size: TextSize.Double);
        // The set is seeded with the business name, so a business line repeating it, or any
        // repeated line, is printed only once; the seeding call's result is ignored.
        var emitted = new HashSet<string>();
        BillReceiptTemplate.FirstSeen(emitted, m.BusinessName);
        foreach (var line in m.BusinessLines)
            if (BillReceiptTemplate.FirstSeen(emitted, line))
                doc.Center(line);
        doc.Feed(1)
           .Center(m.IsVoid ? VoidTitle : Title, bold: true);
        // Reprints get an extra bold marker below the title.
        if (m.IsCopy) doc.Center(l.Reprint, bold: true);

        doc.Separator('-');

        // ── Gövde ───────────────────────────────────────────────────────────
        doc.Columns("Makbuz No:", m.ReceiptNo)
           .Columns($"{l.Date}:", Fmt.DateTime(m.OperationAt));
        if (m.CashierName is not null)
            doc.Columns("Kasiyer:", m.CashierName);
        if (m.MemberDisplayName is not null)
            doc.Columns("Üye:", m.MemberDisplayName);
        doc.Columns("Ödeme:", m.MethodLabel);
        if (m.PaymentRef is not null)
            doc.Columns("Slip/Onay:", m.PaymentRef);

        doc.Separator('-');

        // The caption depends on IsVoid; the amount is printed with the currency label at double
        // height.
        doc.Columns(m.IsVoid ? "İptal edilen tutar" : "Yüklenen tutar",
                    $"{Fmt.Money(m.Amount)} {l.Currency}",
                    bold: true, size: TextSize.DoubleHeight);

        // Bonus and points print only when above zero, and the new balance only when present; none
        // of them appear on a void.
        if (!m.IsVoid)
        {
            if (m.BonusGranted > 0)
                doc.Columns("Yükle-kazan bonusu", $"{Fmt.Money(m.BonusGranted)} {l.Currency}");
            if (m.PointsEarned > 0)
                doc.Columns("Kazanılan puan", Fmt.Quantity(m.PointsEarned));
            if (m.BalanceAfter is { } balance)
                doc.Columns("Yeni bakiye", $"{Fmt.Money(balance)} {l.Currency}", bold: true);
            if (m.ApprovedBy is not null)
                doc.Columns("Onaylayan:", m.ApprovedBy);
        }
        else
        {
            // A void shows its reason as free text instead of the balance rows.
            if (m.VoidReason is not null)
                doc.Text($"Gerekçe: {m.VoidReason}");
            if (m.ApprovedBy is not null)
                doc.Columns("Onaylayan:", m.ApprovedBy);
        }

        doc.Separator('-');

        foreach (var line in m.FooterLines)
            doc.Center(line);
        // The notices follow the model's footer lines on both top-ups and voids.
        doc.Center(NonFiscalNotice, bold: true)
           .Center("Bu tutar avanstır; bakiye harcandığında fiş kesilir.");

        return doc.Cut();
    }
}
