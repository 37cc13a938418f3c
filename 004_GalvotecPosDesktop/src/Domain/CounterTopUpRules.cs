/*
 * Turns counter top-up data into screen decisions and labels. These include an approval threshold
 * check, payment method and status labels, pairing-token error detection, the caption and body for
 * a lock reason, and a totals summary over a list of top-ups. Summarize relies on Amount for each
 * per-method total. Every member is a stateless mapping, so no state is shared and calls may come
 * in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Kasaya tahsilatla yükleme ekranı kuralları (karar + etiket eşlemeleri).
/// </summary>
public static class CounterTopUpRules
{
    /// <summary>Neden metninin asgari uzunluğu.</summary>
    public const int MinReasonLength = 5;

    /// <summary>Alan kod asgari uzunluğu.</summary>
    public const int MinTokenLength = 8;

    /// <summary>Eşik kuralı: tutar eşiği AŞIYORSA onay ister; eşitse istemez.</summary>
    public static bool RequiresApproval(decimal amount, decimal threshold) => amount > threshold;

    /// <summary>Ödeme yöntemi etiketi.</summary>
    public static string Method(CounterTopUpMethod m) =>
        m == CounterTopUpMethod.Card ? Strings.TopUp_MethodCard : Strings.TopUp_MethodCash;

    /// <summary>Durum etiketi.</summary>
    public static string Status(CounterTopUpStatus s) => s switch
    {
        CounterTopUpStatus.Completed => Strings.TopUp_StatusCompleted,
        CounterTopUpStatus.Voided => Strings.TopUp_StatusVoided,
        CounterTopUpStatus.Requested => Strings.TopUp_StatusUncertain,
        _ => Strings.TopUp_StatusFailed,
    };

    /// <summary>Geçmiş rozet metni (kısa).</summary>
    public static string StatusTag(CounterTopUpStatus s) => s switch
    {
        CounterTopUpStatus.Completed => "tamamlandı",
        CounterTopUpStatus.Requested => "tahsilat netleşmedi",
        CounterTopUpStatus.Voided => "iptal",
        _ => "başarısız",
    };

    /// <summary>Alan kod hatası mı?</summary>
    public static bool IsTokenError(string code) =>
        code is "counter_topup_token_expired" or "counter_topup_token_exists"
            or "counter_topup_token_unknown" or "counter_topup_token_length";

    /// <summary>
    /// Ekranı kilitleyen nedenin başlık ve gövde metni.
    /// </summary>
    public static (string Caption, string Body) Lock(string reason) => reason switch
    {
        _ when reason == ApiReasons.Counter.ModuleOff =>
            (Strings.TopUp_Lock_ModuleCaption, Strings.TopUp_Lock_ModuleBody),
        _ when reason == ApiReasons.Counter.TerminalNotConfigured =>
            (Strings.TopUp_Lock_NotConfiguredCaption, Strings.TopUp_Lock_NotConfiguredBody),
        _ when reason == ApiReasons.Counter.TerminalDisabled =>
            (Strings.TopUp_Lock_DisabledCaption, Strings.TopUp_Lock_DisabledBody),
        _ => (Strings.TopUp_Lock_OfflineCaption, Strings.TopUp_Lock_OfflineBody),
    };

    /// <summary>Listeden özet.</summary>
    public static CounterTopUpSummaryDto Summarize(IEnumerable<LoyaltyCounterTopUpDto> items)
    {
        // The input is materialized once so the filters below and the final Requested count do not
        // enumerate the source again.
        var all = items.ToList();
        // "completed" includes Voided items as well, so the cash and card totals are gross amounts
        // before voids, while Requested and failed items are left out. For example, 3 Completed
        // and 1 Voided give a completed count of 4 and a voided count of 1.
        var completed = all.Where(t =>
            t.Status is CounterTopUpStatus.Completed or CounterTopUpStatus.Voided).ToList();
        var voided = completed.Where(t => t.Status == CounterTopUpStatus.Voided).ToList();
        // Each call to Amount filters by method and sums Amount, so an empty list gives 0.
        var cash = Amount(completed, CounterTopUpMethod.Cash);
        var card = Amount(completed, CounterTopUpMethod.Card);
        // The voided totals are subtracted below to give net figures. For example, 100 completed
        // cash plus 40 voided cash gives cash 140, voided cash 40 and net cash 100.
        var voidedCash = Amount(voided, CounterTopUpMethod.Cash);
        var voidedCard = Amount(voided, CounterTopUpMethod.Card);
        // Arguments are positional and must follow the DTO's parameter order. The Requested count
        // is taken from all items because unsettled top-ups are kept out of every total.
        return new CounterTopUpSummaryDto(
            completed.Count,
            cash,
            card,
            voided.Count,
            voidedCash,
            voidedCard,
            cash - voidedCash,
            card - voidedCard,
            all.Count(t => t.Status == CounterTopUpStatus.Requested));
    }

    /// <summary>Yönteme göre toplam.</summary>
    internal static decimal Amount(IEnumerable<LoyaltyCounterTopUpDto> a, CounterTopUpMethod m) =>
        a.Where(t => t.Method == m).Sum(t => t.Amount);
}
