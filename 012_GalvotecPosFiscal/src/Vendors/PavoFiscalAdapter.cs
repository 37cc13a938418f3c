using System.Net.Http;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Vendors.Pavo;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase,
    IFiscalSaleRegistry,
    IFiscalPendingSales,
    IFiscalBankEndOfDay,
    IFiscalSplitReceiptPolicy,
    IFiscalPaymentAbort,
    IFiscalDeviceEDocumentIssuer,
    IFiscalPartialReturn,
    IFiscalZBaseline
{
    private (JsonArray M, JsonArray Er, JsonArray S, List<string> Chain) MapPayments(
        IReadOnlyList<FiscalPayment> source, decimal total)
    {
        // Cash amounts are physical tender; a cash tender can register more
        // than the invoice and the device must receive its "verilen miktar".
        var merged = new JsonArray();
        var meals = new JsonArray();     // yemek kartı — Merger'dan ayrı, Mediator + Amount
        var after = new List<string>();
        // SortedSet both removes duplicate mediators and lists them in ascending id order in the
        // returned mediator array.
        var used = new SortedSet<int>();
        var regular = source.Where(p => p.Type != FiscalPaymentType.Cash).ToList();

        // All cash tenders collapse into one entry: GivenAmount is the summed cash, never less
        // than the cash due. Example: total 100, card 30, cash 50 and 40 gives Amount 70,
        // GivenAmount 90.
        var gcpAsCash = source.Where(p => p.Type == FiscalPaymentType.Cash).Sum(p => p.Amount);
        // Cash only covers what non-cash payments leave open, so it is the change-bearing tender;
        // overpaid non-cash makes this zero or negative.
        var remaining = total - regular.Sum(p => p.Amount);
        foreach (var p in source)
        {
            if (p.Type == FiscalPaymentType.Cash)
            {
                // Once the remainder is booked by the first cash tender, later cash tenders add
                // nothing; none is sent when non-cash already covers the total.
                if (remaining <= 0) continue;
                var med = ResolveMediator(p);
                merged.Add(new JsonObject { ["Mediator"] = med, ["Amount"] = remaining, ["GivenAmount"] = Math.Max(gcpAsCash, remaining) });
                used.Add(med);
                remaining = 0;
                continue;
            }
            var route = p.Type == FiscalPaymentType.MealCard
                ? ResolveMealCard(p)
                : new MealRoute(ResolveMediator(p));
            if (route.External)
            {
                // A per-label brand setting overrides the name-derived brand id.
                var brand = ExtraInt(MealBrandKeyPrefix + p.Label);
                if (brand is null)
                {
                    brand = MealCardBrandId(p.Label);
                    // Labels whose brand id comes back as 1 are collected and returned as Chain,
                    // so the caller can report them after the sale; a null label is recorded as an
                    // empty string.
                    if (brand == 1) after.Add(p.Label ?? "");
                }
                // External meal cards go to the separate meals array with Type 3 and a brand, and
                // their mediator is not added to the used set.
                var o = new JsonObject
                {
                    ["Type"] = 3, ["Mediator"] = route.Mediator,
                    ["Brand"] = brand, ["Amount"] = p.Amount,
                };
                if (!string.IsNullOrEmpty(p.Reference)) o["ExternalReferenceText"] = Trim(p.Reference!, 50);
                meals.Add(o);
                continue;
            }
            var r = new JsonObject
            {
                ["Mediator"] = route.Mediator,
                ["Amount"] = p.Amount,
            };
            if (!string.IsNullOrEmpty(p.Reference)) r["ExternalReferenceText"] = Trim(p.Reference!, 50);
            merged.Add(r);
            used.Add(route.Mediator);
        }

        var mediators = new JsonArray();
        foreach (var m in used)
            mediators.Add(new JsonObject { ["Mediator"] = m });
        return (merged, meals, mediators, after);
    }

    /// <summary>
    /// Yemek kartı tender route, chosen by the configured meal card mode:
    /// "device", "external", or automatic (configured mediator, device mediator
    /// matched by brand name, external meal mediator, then the plain mediator).
    /// </summary>
    private MealRoute ResolveMealCard(FiscalPayment p)
    {
        // Any mode other than "device" or "external", including a missing setting, falls through
        // to the automatic order below.
        switch (MealCardMode())
        {
            case "device":
                return new MealRoute(ResolveMediator(p));

            case "external":
                // Forced lookup either returns a value or throws, so the null-forgiving access
                // cannot fail here.
                return new MealRoute(ExternalMealMediator(true)!.Value, External: true);
        }

        // Configured brand mediator.
        if (ExtraInt("Pavo.Mediator." + p.Label) is { } settled)
            return new MealRoute(settled);

        // Brand names are only a provider guess. Try a device mediator
        // matched by name first, leaving external mediators out.
        if (MealCardDeviceMediator(p.Label, _mediators ?? [], includeExternal: false) is { } m)
            return new MealRoute(m.Id);

        // External card fallback: an explicitly configured id wins, otherwise
        // the device-advertised external meal card mediator is used.
        if (ExternalMealMediator(false) is { } ext)
            return new MealRoute(ext, External: true);

        // Last resort; this throws NotConfigured when no mediator can be found.
        return new MealRoute(ResolveMediator(p));
    }

    private string MealCardMode() =>
        (Extra(MealCardModeKey) ?? "auto").Trim().ToLowerInvariant();

    /// <summary>
    /// Harici yemek kartı ödeme aracı: önce ayar, sonra cihaz listesinde
    /// PaymentType 3 olan etkin harici araç (10 numaralı öncelikli); zorunluysa
    /// ve liste boşsa 10 kullanılır.
    /// </summary>
    private int? ExternalMealMediator(bool forced)
    {
        // An explicit setting is returned without checking the device list.
        if (ExtraInt(ExternalMealMediatorKey) is { } configured)
            return configured;
        var list = _mediators ?? [];
        // Among active external meal-card mediators, the documented id is preferred, then the
        // lowest id.
        if (list.Where(m => m.IsActive && m.IsExternal && m.PaymentTypeId == 3)
                .OrderBy(m => m.Id == DocumentedExternalMealMediator ? 0 : 1)
                .ThenBy(m => m.Id).FirstOrDefault() is { } m) return m.Id;
        if (!forced) return null;
        // An empty list is no proof that the payload is illegal. Only a listed
        // device without a matching mediator stops the sale.
        if (list.Count == 0) return DocumentedExternalMealMediator;
        // The shared text mentions "this meal card", so that phrase is replaced to name the
        // external meal card mediator instead.
        throw new FiscalException(FiscalErrorCode.NotConfigured,
            MediatorMissingText("Harici yemek kartı", ExternalMealMediatorKey, list)
                .Replace("Bu yemek kartını", "Harici yemek kartı aracını", StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches a meal card label (and its known aliases) to an active device
    /// mediator by name: meal card type (3) first, then any non-cash one.
    /// </summary>
    private static Mediator? MealCardDeviceMediator(
        string? label, IReadOnlyList<Mediator> list, bool includeExternal)
    {
        if (string.IsNullOrEmpty(label)) return null;
        var aliases = MealCardAliases(label);
        var usable = list.Where(m => m.IsActive && (includeExternal || !m.IsExternal)).ToList();
        // Aliases are tried in order, the other brand name before the label's own, first among
        // meal-card mediators, then any non-cash mediator.
        return aliases.Select(a => usable.FirstOrDefault(m => m.PaymentTypeId == 3
                    && Normalize(m.Name).Contains(a))).FirstOrDefault(m => m is not null)
                ?? aliases.Select(a => usable.FirstOrDefault(m => m.PaymentTypeId != 1
                    && Normalize(m.Name).Contains(a))).FirstOrDefault(m => m is not null);
    }

    /// <summary>
    /// Configured Pavo.Mediator.* setting first, otherwise the first active
    /// device mediator of the payment's type (1 cash, 2 card, 3 meal card).
    /// </summary>
    private int ResolveMediator(FiscalPayment p)
    {
        var key = p.Type switch
        {
            FiscalPaymentType.Cash => "Pavo.Mediator.Cash",
            FiscalPaymentType.Card => "Pavo.Mediator.Card",
            _ => "Pavo.Mediator." + p.Label,
        };
        if (ExtraInt(key) is { } configured) return configured;
        var list = _mediators ?? [];
        var known = p.Type switch
        {
            FiscalPaymentType.Cash => list.FirstOrDefault(m => m.PaymentTypeId == 1 && m.IsActive) ?? new Mediator(1, "Nakit", 1, true, false, new HashSet<int>()),
            FiscalPaymentType.Card => list.FirstOrDefault(m => m.PaymentTypeId == 2 && m.IsActive && !m.IsExternal),
            FiscalPaymentType.MealCard => MealCardDeviceMediator(p.Label, list, includeExternal: true),
            _ => null,
        };
        if (known is null)
            throw new FiscalException(FiscalErrorCode.NotConfigured, p.Type == FiscalPaymentType.Other
                ? OtherPaymentMissingText(p.Label ?? TypeText(p.Type), key)
                : MediatorMissingText(p.Label ?? TypeText(p.Type), key, list));
        return known.Id;
    }

    /// <summary>
    /// Bilinen markaların öteki adı da denenir (Sodexo/Pluxee, Ticket/Edenred);
    /// bilinmeyen marka yalnız kendi adıyla aranır.
    /// </summary>
    internal static IReadOnlyList<string> MealCardAliases(string brand)
    {
        var a = Normalize(brand);
        var others = a switch
        {
            "SODEXO" => new[] { "PLUXEE" }, "PLUXEE" => new[] { "SODEXO" },
            "TICKET" => new[] { "EDENRED" }, "EDENRED" => new[] { "TICKET" }, _ => [],
        };
        // Example: "Pluxee" gives ["SODEXO", "PLUXEE"]; an unknown brand gives only its normalized
        // name.
        return [.. others, a];
    }

    internal static string OtherPaymentMissingText(string label, string key)
        => $"{label} ödemesi Pavo'ya henüz gönderilemiyor; satış kesilmedi. Ödemeyi nakit, kart ya da yemek kartıyla alın; sürerse Pelrito desteğiyle görüşün. (Pelrito ayarı: {key})";

    internal static string MediatorMissingText(string label, string key, IReadOnlyList<(int Id, string Name, bool IsActive)> mediators)
    {
        var active = mediators.Where(m => m.IsActive).Select(m => $"{m.Name} ({m.Id})").ToList();
        // An empty or all-inactive list is reported as the list not being received from the
        // device.
        var found = active.Count == 0 ? "cihazdan ödeme aracı listesi alınamadı" : "cihazdaki ödeme araçları: " + string.Join(", ", active);
        return $"{label} ödemesi için Pavo cihazında ödeme aracı bulunamadı; {found}. " +
               $"Bu yemek kartını Pavo cihazında tanımlatın ya da ödemeyi başka türle alın; diğer ödemeler için ödeme aracını mali müşavirle seçin. (Pelrito ayarı: {key})";
    }

    private static string MediatorMissingText(string label, string key, IReadOnlyList<Mediator> list)
        => MediatorMissingText(label, key, list.Select(m => (m.Id, m.Name, m.IsActive)).ToList());

    /// <summary>
    /// B2B alıcı bilgileri: VKN/TCKN ile cihaz veritabanından alınır; kullanılabilir
    /// kayıt yoksa belgedeki alanlarla oluşturulur.
    /// </summary>
    private async Task<(JsonObject Party, bool FromDevice)> CustomerPartyAsync(FiscalCustomer c, CancellationToken ct)
    {
        var isCompany = c.IsCompany;
        try
        {
            var input = new JsonObject { [isCompany ? "Vkn" : "Tckn"] = c.TaxId };
            // Some firmware rejects TurmobInput (175) and names the same
            // query object CustomerInput.
            JsonNode? d;
            // Code 175 means the firmware rejected TurmobInput, so the same query is retried under
            // CustomerInput; the object is cloned because a JsonNode can have only one parent.
            try { d = await SendAsync("/QueryCustomerInfo", new JsonObject { ["TurmobInput"] = input }, ct).ConfigureAwait(false); }
            catch (PavoApiException ex) when (ex.Code == 175)
            { d = await SendAsync("/QueryCustomerInfo", new JsonObject { ["CustomerInput"] = input.DeepClone() }, ct).ConfigureAwait(false); }
            // A device record is used only when it has both City and District; otherwise the party
            // is built from the document.
            if (d?["CustomerInfo"] is JsonObject info && PavoProtocol.Str(info["City"]) is not null && PavoProtocol.Str(info["District"]) is not null)
            {
                var party = (JsonObject)info.DeepClone();
                party["TaxNumber"] = c.TaxId;             // GIB'e giden değer her zaman yazılanın kendisi
                if (c.Email is { Length: > 0 } em) party["EMail"] = em;
                return (party, true);
            }
        }
        catch (Exception ex) when (ex is PavoApiException or FiscalException or OperationCanceledException or HttpRequestException) { }

        // No usable device row: build the party from the document.
        var b = new JsonObject
        {
            ["CustomerType"] = isCompany ? 2 : 1,
            ["TaxNumber"] = c.TaxId,
            ["Country"] = "Türkiye",
        };
        if (isCompany)
        {
            b["CompanyName"] = c.Name ?? "";
            if (c.TaxOffice is { Length: > 0 } ofis) b["TaxOfficeName"] = ofis;
        }
        else
        {
            // The last word is the family name and the rest is the first name. Example: "Ali Veli
            // Kaya" gives "Ali Veli" and "Kaya", while a single word leaves the family name empty.
            var parts = (c.Name ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            b["FirstName"] = parts.Length <= 1 ? (parts.FirstOrDefault() ?? "") : string.Join(' ', parts[..^1]);
            b["FamilyName"] = parts.Length > 1 ? parts[^1] : "";
        }
        if (c.Address is { Length: > 0 } adr) b["Address"] = adr;
        if (c.Email is { Length: > 0 } em2) b["EMail"] = em2;
        return (b, false);
    }
}
