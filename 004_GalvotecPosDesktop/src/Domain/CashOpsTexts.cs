using Galvotec.Pos.Contracts.Cash;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Kasa işlemleri (harcama parası, patron çekimi, kapanış özeti) ekran metinleri.</summary>
public static class CashOpsTexts
{
    /// <summary>Para çekme sebepleri.</summary>
    public static readonly IReadOnlyList<string> Categories =
        ["Market alışverişi", "Tedarikçi ödemesi", "Personel avansı", "Fatura ödemesi", "Diğer"];

    /// <summary>Patron hesabı türleri, <see cref="KindOf"/> ile eşlenir.</summary>
    public static readonly IReadOnlyList<string> AccountKinds = ["Banka", "Nakit", "Diğer"];

    public static OwnerAccountKind KindOf(string text) => text switch
    {
        "Banka" => OwnerAccountKind.Bank,
        "Nakit" => OwnerAccountKind.Cash,
        _ => OwnerAccountKind.Other,
    };

    public static string LimitText(decimal? limit) => limit is { } l && l > 0
        ? string.Format(Money.Turkish, "Onay sınırı: {0}", Money.Format(l))
        : "Onay sınırı yok";

    /// <summary>Açık harcama paraları varken sayım uyarısı; yoksa null.</summary>
    public static string? CountWarning(IReadOnlyList<OpenCashWithdrawalDto> open) => open.Count == 0
        ? null
        : string.Format(Money.Turkish, "{0} harcama parası açık ({1}). Sayımda çekmecede olmayabilir.",
            open.Count, Money.Format(open.Sum(w => w.Amount)));

    public static string OverspendConfirm(string given, string spent, string extra) =>
        string.Format(Money.Turkish, "Verilen {0}, harcanan {1}. Aradaki {2} kasadan ödenir. Kapatılsın mı?", given, spent, extra);

    public static string SettleConfirm(string given, string spent, string back) =>
        string.Format(Money.Turkish, "Verilen {0}, harcanan {1}. Artan {2} kasaya geri konur. Kapatılsın mı?", given, spent, back);

    public static string ReverseConfirm(string amount) =>
        string.Format(Money.Turkish, "{0} tutarındaki patron çekimi geri alınsın mı? Tutar kasaya geri yazılır.", amount);

    /// <summary>Kasa kapanışındaki harcama ve patron çekimi özeti; hareket yoksa boş.</summary>
    public static string CloseSummary(CashCloseSummaryDto? s)
    {
        if (s is null) return string.Empty;
        var parts = new List<string>();
        if (s.Withdrawn != 0 || s.WithdrawalReturned != 0)
            parts.Add(string.Format(Money.Turkish, "Harcama parası {0} (geri gelen {1})", Money.Format(s.Withdrawn), Money.Format(s.WithdrawalReturned)));
        if (s.OwnerDrawn != 0 || s.OwnerDrawReversed != 0)
            parts.Add(string.Format(Money.Turkish, "Patron çekimi {0} (düzeltilen {1})", Money.Format(s.OwnerDrawn), Money.Format(s.OwnerDrawReversed)));
        if (s.OpenWithdrawalCount > 0)
            parts.Add(string.Format(Money.Turkish, "{0} harcama parası açık", s.OpenWithdrawalCount));
        return string.Join(" · ", parts);
    }
}
