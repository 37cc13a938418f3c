/*
 * Builds the JSON sale request for the Pavo device from a basket. Net line amounts are reduced by
 * a receipt discount spread pro rata. Lines left with no positive amount go to a printed bottom
 * section, and the rest become sale items. Payments are mapped against the summed item net, and
 * optional fields are added only when the basket provides them. A FiscalException is thrown when a
 * VAT rate has no tax group or when no line has a positive amount.
 */
using System.Globalization;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotec.Pos.Fiscal.Vendors;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase,
    IFiscalSaleRegistry, IFiscalPendingSales, IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy,
    IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn,
    IFiscalZBaseline
{
    private async Task<JsonObject> BuildSaleRequestAsync(Basket basket, CancellationToken ct)
    {
        var lines = basket.Lines
            .Select(e => (l: e.Item1, gross: FiscalMath.LineGross(e.Item1), net: FiscalMath.LineNet(e.Item1)))
            .ToList();
        var toplam = lines.Sum(l => l.net);
        var adjustment = FiscalMath.AdjustmentAmount(toplam, basket.ReceiptDiscount);
        var shares = new decimal[lines.Count];
        // Shares are proportional to each line's net. For example, adjustment 10 over nets 30 and
        // 70 gives shares 3 and 7. The toplam > 0 check prevents division by zero.
        if (adjustment > 0 && toplam > 0)
        {
            decimal applied = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                shares[i] = FiscalMath.Round(adjustment * lines[i].net / toplam);
                applied += shares[i];
            }
            // The rounding remainder goes to the first line with the largest net, so the shares
            // sum exactly to the adjustment. The remainder may be negative when rounding
            // overshoots.
            var max = lines.Select((l, i) => (net: l.net, idx: i)).MaxBy(x => x.net).idx;
            shares[max] += adjustment - applied;
        }

        var items = new JsonArray();
        var freeLines = new List<string>();
        decimal totalGross = 0, totalNet = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i].l;
            var gross = lines[i].gross;
            var addNet = lines[i].net - shares[i];
            // A line whose net after its share is not positive, or whose gross is not positive, is
            // not sent as an item. It is listed as "quantity x name" with Turkish number
            // formatting instead.
            if (addNet <= 0 || gross <= 0)
            {
                freeLines.Add($"{l.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))} x {l.Name}");
                continue;
            }

            // An unmapped VAT rate aborts the whole request rather than skipping the line.
            var tax = PavoProtocol.TaxGroupCode(l.VatRate, Extra)
                ?? throw new FiscalException(FiscalErrorCode.VatRateNotMapped,
                    PavoProtocol.VatNotMappedText(l.VatRate, l.Name));

            // Quantity and unit are kept only when quantity × unit price equals gross exactly.
            // Otherwise the line is sent as one unit at the gross price, with the quantity and
            // unit appended to the name and cut to 120 characters. For example, 1.5 × 10 with
            // gross 14.99 gives "Name (1,5 unit)" at 14.99.
            var keepsQuantity = l.Quantity * l.UnitPrice == gross;

            var item = keepsQuantity ? l.Name
                : Trim($"{l.Name} ({l.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))} {l.Unit})",
                    120);

            var json = new JsonObject
            {
                ["Name"] = item,
                ["IsGeneric"] = false,
                ["UnitCode"] = keepsQuantity ? PavoProtocol.UnitCode(l.Unit) : "C62",
                ["TaxGroupCode"] = tax,
                ["ItemQuantity"] = keepsQuantity ? l.Quantity : 1m,
                ["UnitPriceAmount"] = keepsQuantity ? l.UnitPrice : gross,
                ["GrossPriceAmount"] = gross,
                ["TotalPriceAmount"] = addNet,
            };
            // The gap between gross and net, covering any line reduction plus the receipt-discount
            // share, is sent as a Type 1 price effect.
            if (gross - addNet > 0)
                json["PriceEffect"] = new JsonObject
                {
                    ["Type"] = 1,
                    ["Amount"] = gross - addNet,
                };
            if (!string.IsNullOrEmpty(l.Barcode)) json["Barcode"] = l.Barcode;

            items.Add(json);
            totalGross += gross;
            totalNet += addNet;
        }

        // No items means every line ended up in the free list.
        if (items.Count == 0)
            throw new FiscalException(FiscalErrorCode.ValidationError,
                "Tutarı sıfır olan satış Pavo'ya gönderilmez (tüm satırlar ikram/hediye).");

        // Payments are mapped against totalNet, the sum of sent item nets, not a basket total.
        var (paymentInformations, externalPayments, allowedMediators, otherTypes)
            = MapPayments(basket.Payments, totalNet);
        // Each unrecognised meal-card brand is journaled as a successful entry carrying a warning
        // text.
        foreach (var raw in otherTypes)
            await WriteJournalAsync("PavoMealBrandUnknown", new { Brand = raw, Mediator = 1, basket.SaleKey },
                FiscalResult.Ok(Now) with
                {
                    ErrorMessage = $"Uyarı: '{raw}' yemek kartı markası Pavo marka tablosunda" +
                        " yok; harici ödemede 'Diğer' (1) olarak" +
                        $" gönderildi. Doğru kimlik için {MealBrandKeyPrefix}{raw} ayarını girin.",
                }).ConfigureAwait(false);

        var p = new JsonObject
        {
            ["MainDocumentType"] = 1,
            ["RefererApp"] = RefererApp,
            ["RefererAppVersion"] = AppVersion,
            ["OrderNo"] = basket.SaleKey,
            ["SendPhoneNotification"] = false,
            ["SendEMailNotification"] = false,
            ["GrossPrice"] = totalGross,
            ["TotalPrice"] = totalNet,
            ["CurrencyCode"] = basket.Currency,
            ["AddedSaleItems"] = items,
            ["PaymentInformations"] = paymentInformations,
            ["AllowedPaymentMediators"] = allowedMediators,
            ["ReferOtherMediatorsToRetryPayment"] = false,
            ["TryAgainOnPaymentFailure"] = true,
            ["ShowCreditCardMenu"] = false,
            ["SendResponseBeforePrint"] = true,
            ["IsSilentMode"] = Flag(SilentModeKey),
            ["ReceiptInformation"] = new JsonObject
            {
                ["ReceiptWidth"] = Extra(ReceiptWidthKey) ?? "58mm",
            },
        };
        if (basket.Interactive) p["CardReadTimeout"] = CardWaitSeconds;
        if (externalPayments.Count > 0) p["ExternalPayments"] = externalPayments;
        // Takes the highest installment count among card payments, or 0 when there are none, so
        // the field is set only above 1.
        var installments = basket.Payments.Where(p => p.Type == FiscalPaymentType.Card)
            .Select(p => p.Installments).DefaultIfEmpty(0).Max();
        if (installments > 1) p["InstallmentCount"] = installments;
        // Footer lines are joined with " / " and cut to 250 characters.
        if (basket.Footer.Count > 0)
            p["DocumentNote"] = Trim(string.Join(" / ", basket.Footer), 250);

        // Boş tutarlı ürünler fişin alt bölümünde.
        if (freeLines.Count > 0)
        {
            // The free lines are printed under a dashed line and a bold centred heading, each cut
            // to 48 characters.
            var bottom = new JsonArray
            {
                new JsonObject { ["type"] = "dLine", ["dashWidth"] = 4 },
                new JsonObject { ["type"] = "dText", ["alignment"] = "center", ["text"] = "Ücretsiz ürünler (ikram)", ["fontWeight"] = "bold" },
            };
            foreach (var b in freeLines)
                bottom.Add(new JsonObject { ["type"] = "dText", ["alignment"] = "left", ["text"] = Trim(b, 48) });
            p["BottomPrintableItems"] = bottom;
        }

        if (basket.Header.Customer is { } m)
        {
            // AskCustomer is set to true when CustomerPartyAsync reports no party. A non-empty
            // email turns on email notification.
            var (party, hasParty) = await CustomerPartyAsync(m, ct).ConfigureAwait(false);
            p["CustomerParty"] = party;
            p["AskCustomer"] = !hasParty;
            if (m.Email is { Length: > 0 } mail)
            {
                p["SendEMailNotification"] = true;
                p["NotificationEMail"] = mail;
            }
        }
        else p["AskCustomer"] = false;

        return p;
    }
}
