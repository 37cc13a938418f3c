using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Adisyonun fiş iptali akışı. İki kademe:
/// (1) gate — sunucuya fişin iptal edilebilir olup olmadığı sorulur, birden çok aday fiş varsa seçim yaptırılır;
/// (2) iptal — <see cref="FiscalCancelLaunch"/> iptal penceresine verilir.
/// Sayfa bağlamını (<see cref="PageContext"/>) tüketen paylaşılan akış.
/// </summary>
public static class FiscalCancelFlow
{
    /// <summary>
    /// Fiş iptal edilemez (mesaj gösterilir) → null. <paramref name="paymentId"/>
    /// verilirse parçalı ödemede o ödemenin fişi denetlenir.
    /// </summary>
    public static async Task<FiscalCancelLaunch?> PrepareAsync(
        PageContext ctx, Guid orderId, int orderNo, string tableName,
        CancellationToken ct, Guid? paymentId = null)
    {
        // With a payment id only that payment's receipt is checked, as needed for split bills.
        var check = paymentId is { } pid
            ? await ctx.Api.CheckFiscalCancelAsync(orderId, pid, ct)
            : await ctx.Api.CheckFiscalCancelAsync(orderId, ct);
        if (check.Allowed)
        {
            return new FiscalCancelLaunch(orderId, orderNo, tableName, check, paymentId);
        }

        await ctx.Dialogs.ShowMessageAsync("Fiş iptal edilemiyor", BlockText(check), isError: true);
        return null;
    }

    /// <summary>
    /// Birden çok aday fişin seçim diyaloğu: birkaç fiş varsa hangisi ya da hepsi —
    /// sırayla iptal ettirilir (<see cref="CancelSequentiallyAsync"/>); tek fiş ya da hiç fiş yoksa
    /// null döner (çağıran tek-fiş akışına düşer), vazgeçilirse boş liste döner.
    /// </summary>
    public static async Task<IReadOnlyList<Guid>?> ChooseReceiptsAsync(
        PageContext ctx, IReadOnlyList<FiscalReceiptDto>? receipts)
    {
        // Receipts already cancelled or without a SaleKey cannot be cancelled, so they are neither
        // offered nor counted.
        var valid = (receipts ?? []).Where(r => !r.IsCancelled && r.SaleKey != null).ToList();
        // With zero or one usable receipt no choice is needed; null tells the caller to use the
        // single-receipt path, unlike an empty list, which means the user backed out.
        if (valid.Count <= 1)
        {
            return null; // tek (ya da yok) fiş → eski yol
        }

        var choices = valid.Select(SplitReceiptTexts.Describe).Append("Tümünü iptal et").ToList();
        int? pick = await ctx.Dialogs.ChooseAsync(
            "Hangi fiş iptal edilsin?",
            "Bu adisyon parçalı ödendi; her parçanın ayrı fişi var. Tek bir fişi iptal ederseniz yalnız o fişin ödemesi geri alınır, diğer fişler geçerli kalır.",
            choices, 0, choices.Count - 1);
        // A dismissed picker yields no index and is returned as an empty list, meaning cancelled.
        if (pick is not { } i)
        {
            return [];
        }

        // Indexes below valid.Count map one-to-one to receipts; the appended last option, at index
        // valid.Count, means all.
        if (i < valid.Count)
        {
            return [valid[i].PaymentId];
        }

        return await ConfirmAllAsync(ctx, valid)
            ? valid.Select(r => r.PaymentId).ToList()
            : [];
    }

    /// <summary>"Tümünü iptal et" ön onayı: her fiş ayrı ayrı gerçek iptal
    /// akışından geçer (sırayla), toplu tek tuş yok.</summary>
    public static Task<bool> ConfirmAllAsync(PageContext ctx, IReadOnlyList<FiscalReceiptDto> valid) =>
        ctx.Dialogs.ConfirmAsync("Tümünü iptal et",
            string.Format(Money.Turkish,
                "{0} fiş sırayla iptal edilecek. Her fiş için ayrı iptal penceresi açılır (fiş kanıtı her fiş için ayrı). " +
                "Bir fişte vazgeçer ya da iptal yarım kalırsa kalan fişlere dokunulmaz.", valid.Count),
            "Tümünü iptal et", Strings.Common_Cancel, danger: true);

    /// <summary>
    /// Birden çok fişin SIRAYLA iptali: her fiş için bağımsız iptal denetimi —
    /// biri vazgeçilirse ya da iptal yarım kalırsa kalan fişlere
    /// dokunulmaz (<paramref name="run"/> false dönerse akış durur).
    /// Döndürülen sayı kaç fişin gerçekten iptal olduğu; hiçbir fiş iptal edilmediyse
    /// <c>(last: null, done: 0)</c>.
    /// </summary>
    public static async Task<(OrderFiscalCancelResponse? last, int done)> CancelSequentiallyAsync(
        PageContext ctx, Guid orderId, int orderNo, string tableName, IReadOnlyList<Guid> paymentIds,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
    {
        OrderFiscalCancelResponse? last = null;
        var done = 0;
        foreach (var paymentId in paymentIds)
        {
            FiscalCancelLaunch? launch = null;
            // run gets the whole preparation step as a delegate and reports success; launch is
            // assigned inside it, so it stays null when run fails or the server refuses this
            // receipt.
            var ok = await run(async ct => launch = await PrepareAsync(ctx, orderId, orderNo, tableName, ct, paymentId));
            // Each receipt is checked by the server again right before its own cancel, because an
            // earlier cancel in the sequence may have changed what is allowed; a refusal stops the
            // loop.
            if (!ok || launch == null)
            {
                break; // yarım kalan deneme ya da bu fiş artık iptal edilemiyor: kalanlara dokunulmaz
            }

            // A null response means the user closed the cancel window, so it counts as abandoning
            // the sequence, not as skipping one receipt.
            var response = await ctx.Dialogs.ShowFiscalCancelAsync(launch);
            if (response == null)
            {
                break; // vazgeçildi → kalan fişlere dokunulmaz
            }

            last = response;
            done++;
        }

        // last holds only the final successful response; done counts receipts actually cancelled,
        // e.g. 3 chosen, user quits on the second → (first response, 1).
        return (last, done);
    }

    /// <summary>Engel metni. Yaygın vaka (Z sonrası) için açıklayıcı cümle; diğer durumlarda
    /// sunucunun gerekçesi ya da kodu.</summary>
    public static string BlockText(FiscalCancelCheckDto check) =>
        check.BlockCode == "fiscal_cancel_not_same_day"
            ? "Bu satış son Z raporundan önce kapanmış; iptal yalnız aynı gün yapılır. Satış iade belgesiyle (Pavo cihazından iade) geri alınır."
            : check.BlockReason ?? check.BlockCode ?? "Fiş iptal edilemiyor";
}
