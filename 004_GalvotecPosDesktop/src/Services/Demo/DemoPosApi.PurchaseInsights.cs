using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using System.Net;
using System.Net.Http;
using DemoDraft = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoPurchaseDraft;
using DemoRow = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;
using Engine = Galvotec.Pos.Desktop.Services.Purchasing.PurchaseEngine;
namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Tam çevrimdışı <see cref="IPosApi"/> ve <see cref="IMenuBoardApi"/> örneği.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private void EnsureHistoryAndPeriods()
    {
        // History is built once and cached; later calls reuse it.
        if (_stockHistories != null)
        {
            return;
        }
        _stockHistories = new Dictionary<Guid, DemoHistory>();
        // The window starts 425 days before the demo "today", a little over a year of simulated
        // data.
        var start = _today.AddDays(-425);
        var anySupplier = _suppliers.Values.Select(s => s.Dto).FirstOrDefault(s => s.Name == S.C1Supplier);
        // Ensures a default supplier exists so generated receipts for unmatched hints still carry
        // one.
        if (anySupplier is null)
        {
            anySupplier = new SupplierDto(Guid.NewGuid(), S.C1Supplier, null, S.C1SuppTax, S.C1SuppPhoneMasked, true);
            _suppliers[anySupplier.Id] = (anySupplier, S.C1SuppPhone);
        }
        // Seeds a sample drink with opening stock of 70 only if no item with that code exists, so
        // repeated calls add nothing.
        if (!_stockItems.Values.Any(i => i.Code == S.C1ItemCode))
        {
            var cat = _warehouses.Values.FirstOrDefault(w => w.Kind == WarehouseKind.Main)?.Id ?? DefaultWarehouseId;
            var drink = new DemoRow
            {
                Id = Guid.NewGuid(),
                Code = S.C1ItemCode,
                Category = S.C1Category,
                Unit = StockUnit.Piece,
                Cap = 40m,
                Price = 7.5m,
                Cost = 7.5m,
                Kind = StockItemKind.Resale,
                DepoId = cat,
                Name = S.C1ItemName,
            };
            drink.Conversions.Add(new StockItemConversionDto(Guid.NewGuid(), S.Box, 40m));
            _stockItems[drink.Id] = drink;
            Move(StockMovementType.Opening, drink, cat, 70m, 7.5m, null, S.C1Initial, false);
        }

        // Ordinal ordering by code keeps generation order stable across runs.
        foreach (var item in _stockItems.Values.Where(i => i.IsTracked).OrderBy(i => i.Code, StringComparer.Ordinal))
        {
            var profile = SeedProfile(item);
            // Items without a profile get a fallback: base demand is a third of capacity (or 1
            // when capacity is missing), with a floor of 1 for pieces and 0.2 otherwise, a 7-day
            // interval and the smallest multi-unit conversion as pack.
            _stockHistories[item.Id] = Build(item, profile ?? new DemoProfile(
                Math.Max(item.Unit == StockUnit.Piece ? 1m : .2m, (item.Cap ?? 3m) / 3m), .125m, 1.1m,
                item.Conversions.Where(c => c.Factor > 1).OrderBy(c => c.Factor).Select(c => (string?)c.Name).FirstOrDefault(), [7], item.Price > 0 ? item.Price : 10m,
                item.Category == S.Kz ? 20m : 1m, item.Perishable ? .02m : 0, item.Category ?? DemoData.MainWarehouse), start, anySupplier);
        }
    }

    private DemoHistory Build(DemoRow item, DemoProfile p, DateOnly start, SupplierDto? defSupplier)
    {
        var h = new DemoHistory { Inv = start };
        // Seed comes from the item code, so each item gets the same simulated history on every run
        // while codes stay unchanged.
        var seed = item.Code.Aggregate(17, (hh, c) => hh * 31 + c);
        var rng = new Random(seed);
        var piece = item.Unit is StockUnit.Piece or StockUnit.Piece;
        // Monday-first weekday weights; index is (DayOfWeek + 6) % 7 so Sunday (0) maps to slot 6
        // and Monday (1) to slot 0.
        var weekend = new[] { .9m, .9m, .95m, 1, 1.15m, p.Weekend, p.Weekend * .85m };
        for (var d = start; d < _today; d = d.AddDays(1))
        {
            // Seasonal factor peaks at 1 + (Summer - 1) on day 196 and falls to 1 half a year
            // away; with Summer 1.1 the range is 1.0 to 1.1.
            var seas = 1 + (p.Summer - 1) * (decimal)(.5 + .5 * Math.Cos(2 * Math.PI * (d.DayOfYear - 196) / 365d));
            var noise = 1 + (decimal)(rng.NextDouble() * .3 - .15);
            // About one day in a hundred triples demand to simulate an event spike.
            var event0 = rng.NextDouble() < .01 ? 3m : 1;
            var sal = Math.Max(0, RoundQuantity(p.Base * weekend[((int)d.DayOfWeek + 6) % 7] * seas * noise * event0));
            var wst = p.WasteRate > 0 ? RoundQuantity(sal * p.WasteRate * (decimal)(.5 + rng.NextDouble())) : 0;
            h.Days[d] = new Engine.Day(sal, 0, wst);
        }

        var sup = Sup(p.SupplierHint, defSupplier);
        var pack = p.PackName == null ? null : item.Conversions.FirstOrDefault(conv => string.Equals(conv.Name, p.PackName, StringComparison.Ordinal));
        var docSeq = 0;
        // First delivery is two days into the history window.
        var g = start.AddDays(2);
        var mi = 0;
        while (g < _today)
        {
            var entries = p.Intervals[mi++ % p.Intervals.Length];
            var need = 0m;
            for (var k = 0; k < entries; k++)
            {
                if (h.Days.TryGetValue(g.AddDays(k), out var x))
                {
                    need += x.Sales + x.Waste;
                }
            }

            // Deliveries cover the next interval's sales plus waste with a 10% margin.
            need *= 1.1m;
            var months = (decimal)(g.DayNumber - start.DayNumber) / 30;
            // Price grows 2.5% per 30 days compounded, plus up to ±2% jitter; after 12 months a
            // base of 10 is about 13.45 before jitter.
            var price = Math.Round(p.UnitPrice * (decimal)Math.Pow(1.025, (double)months) * (1 + (decimal)(rng.NextDouble() * .04 - .02)), 4, MidpointRounding.AwayFromZero);
            decimal qty;
            Guid? cid;
            if (pack != null)
            {
                // At least one pack is always ordered; need 85 with a factor of 40 gives 3 packs,
                // or 120 stock units.
                var units = Math.Max(1, Math.Ceiling(need / pack.Factor));
                h.Incoming.Add(new Engine.Receipt(g, units * pack.Factor, units, pack.Name, pack.Id, sup?.Id, sup?.Name, Math.Round(price * pack.Factor, 2), price, p.Vat, S.Prefix + (++docSeq).ToString(S.DocNoFormat), item.DepoId));
            }
            else
            {
                // Unpacked deliveries never fall below 1 for piece-like units or 0.5 for measured
                // ones.
                qty = Math.Max(piece ? 1 : .5m, RoundQuantity(need));
                cid = null;
                h.Incoming.Add(new Engine.Receipt(g, qty, qty, Engine.UnitName(item.Unit), cid, sup?.Id, sup?.Name, Math.Round(price, 2), price, p.Vat, S.Prefix + (++docSeq).ToString(S.DocNoFormat), item.DepoId));
            }

            // The next delivery lands after the days just covered, cycling through the profile's
            // interval list.
            g = g.AddDays(entries);
        }

        return h;
    }

    /// <summary>
    /// Picks a supplier by name prefix for the hint; returns null when none matches, and receipts
    /// then have no supplier.
    /// </summary>
    private SupplierDto? Sup(string hint, SupplierDto? def)
    {
        var all = _suppliers.Values.Select(s => s.Dto).ToList();
        var sup = hint switch
        {
            _ when hint == S.C1Category => def,
            _ when hint == S.Kz => all.FirstOrDefault(s => s.Name.StartsWith(S.N, StringComparison.Ordinal)),
            _ when hint == S.Iskara || hint == S.Elrez || hint == S.Sarf => all.FirstOrDefault(s => s.Name.StartsWith(S.SPrefix, StringComparison.Ordinal)),
            _ when hint == S.Msn => all.FirstOrDefault(s => s.Name.StartsWith(S.W, StringComparison.Ordinal)),
            _ => all.FirstOrDefault(s => s.Name.StartsWith(S.W, StringComparison.Ordinal))
        };

        return sup;
    }

    /// <summary>Açık taslaklara konmuş toplam miktar.</summary>
    private decimal Incoming(Guid itemId)
        => _purchaseDrafts
            .Where(d => d.IsActive)
            .SelectMany(d => d.Lines)
            .Where(l => l.StockItemId == itemId)
            .Sum(l => l.StockQuantity);
    private (Engine.Result Core, Engine.Pack? Pack, Engine.Receipt? Last) Core(DemoRow item, int? horizon, int days)
    {
        // Items with no built history run the engine on an empty history starting today.
        var h = _stockHistories.GetValueOrDefault(item.Id) ?? new DemoHistory { Inv = _today };
        var last = h.Incoming.OrderByDescending(b => b.Date).FirstOrDefault();
        Engine.Pack? pack = null;
        // A pack is used only when the last receipt's conversion still exists on the item and
        // holds more than one unit.
        if (last?.ConversionId is { } cid)
        {
            var c = item.Conversions.FirstOrDefault(conv => conv.Id == cid);
            if (c is not null and {Factor: > 1})
            {
                pack = new Engine.Pack(c.Factor, c.Name, c.Id);
            }
        }
        // Lead time is the last supplier's configured value, otherwise the default.
        int lt = last?.SupplierId is { } sid && _supplierLeadTimes.TryGetValue(sid, out var d) ? d : _defaultLeadTimeDays;
        // Inventory start is passed as null when there are no days, so the engine sees no history.
        var core = Engine.Run(new Engine.Input(_today, h.Days.Count == 0 ? null : h.Inv, h.Days, h.Incoming, OnHand(item.Id, null), Incoming(item.Id), item.Cap, pack, item.Unit, lt, horizon, days, _defaultCoverageDays, _serviceLevelPercent, _includeWasteInDemand));
        return (core, pack, last);
    }

    /// <summary>Son alımın birim maliyeti; yoksa kartın maliyeti, o da yoksa fiyatı.</summary>
    private static decimal? Cost(DemoRow item, Engine.Receipt? last) => last is { UnitCost: > 0 } ? last.UnitCost
        : item.Cost > 0 ? item.Cost
        : item.Price > 0 ? item.Price
        : null;

    /// <summary>
    /// Net total is only filled when a unit cost is known; otherwise both estimates stay null.
    /// </summary>
    private static Galvotec.Pos.Contracts.Purchasing.PurchaseSuggestionDto In(Galvotec.Pos.Contracts.Purchasing.PurchaseSuggestionDto x, decimal? c) => x with {EstimatedUnitCost = c, EstimatedNetTotal = c is { } u ? Money.Round(x.SuggestedQuantity * u) : null};
    /// <summary>The analysis of one article in the screen's shape — same engine with 7..120 UI bounds.</summary>
    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseInsightDto> GetPurchaseInsightAsync(Guid stockItemId, int days = 60, CancellationToken ct = default) => Run(() =>
    {
        Auth(Galvotec.Pos.Contracts.Permission.StockManage);
        EnsureHistoryAndPeriods();
        var item = Item(stockItemId);
        // The basis window is clamped to 7..120 days; 200 becomes 120.
        var (core, _, last) = Core(item, null, Math.Clamp(days, 7, 120));
        var stock = OnHand(item.Id, null);
        return new Galvotec.Pos.Contracts.Purchasing.PurchaseInsightDto(item.Id, item.Name, item.Code, item.Category, item.Unit, stock, Incoming(item.Id), item.Cap, StatusOf(stock, item.Cap), _today, last?.SupplierId, last?.SupplierName, core.LastPurchases, core.Last15, core.Last30, core.Series, core.Rhythm, core.PurchaseDays, core.Typical, core.Depletion, core.Cover, core.Demand, In(core.Suggestion, Cost(item, last)));
    });

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseSuggestionListDto> GetPurchaseSuggestionsAsync(Guid? supplierId = default, Guid? warehouseId = default, int? horizonDays = default, bool includeAll = false, CancellationToken ct = default) => Run(() =>
    {
        Auth(Galvotec.Pos.Contracts.Permission.StockManage);
        EnsureHistoryAndPeriods();
        IEnumerable<DemoRow> rows = _stockItems.Values;
        if (supplierId is { } s)
        {
            rows = rows.Where(i => i.PrefSup == s);
        }

        if (warehouseId is { } w)
        {
            rows = rows.Where(i => i.DepoId == w);
        }

        var horizon = horizonDays ?? _horizonDays;
        var @out = new List<Galvotec.Pos.Contracts.Purchasing.PurchaseSuggestionLineDto>();
        foreach (var item in rows.OrderBy(i => i.Name ?? string.Empty, StringComparer.Ordinal))
        {
            var (core, _, last) = Core(item, horizon, _basisDays);
            // Items the engine returns no suggestion for are always skipped, even with includeAll.
            if (core.Suggestion is not { } suggestion)
            {
                continue;
            }

            // Zero or negative suggestions are listed only when includeAll is set.
            if (suggestion.SuggestedQuantity <= 0 && !includeAll)
            {
                continue;
            }

            var c = Cost(item, last);
            @out.Add(SuggestionLine(item, core, last, In(suggestion, c)));
        }

        // The list is cut to a fixed maximum, and the flag tells the caller more items were
        // hidden.
        var truncated = @out.Count > S.M400;
        if (truncated)
        {
            @out = @out.Take(S.M400).ToList();
        }

        return SuggestionList(horizonDays ?? _horizonDays, warehouseId, @out);
    });

    private PurchaseDraftLineDto Line(int lineNo, PurchaseDraftLineRequest r)
    {
        var item = Item(r.StockItemId);
        if (!item.IsTracked)
        {
            throw Fail(S.MsgStockItemNotTracked, item.Code + S.HintItemHidden, HttpStatusCode.UnprocessableEntity);
        }

        if (r.Quantity <= 0)
        {
            throw Fail(S.MsgQuantityMustBePositive, S.HintPositive, HttpStatusCode.UnprocessableEntity);
        }

        var (f, un) = Bir(item, r.Unit, r.ConversionId);
        // Lines without a unit price have zero net and zero VAT.
        var net = r.UnitPrice is { } up ? Money.Round(r.Quantity * up) : 0;
        // Stock quantity is the entered quantity times the unit's conversion factor, rounded as a
        // quantity.
        return new PurchaseDraftLineDto(Guid.NewGuid(), lineNo, item.Id, item.Code, r.Quantity, r.Unit, r.ConversionId, un, RoundQty(r.Quantity * f), item.Unit, r.UnitPrice, r.VatRate, net, r.VatRate is { } vr ? Money.Round(net * vr / 100) : 0, r.SuggestedStockQuantity, Clean(r.Reason));
    }

    private PurchaseDraftDto Dto(DemoDraft d)
    {
        // Totals are summed from line amounts and rounded once more at draft level.
        var net = Money.Round(d.Lines.Sum(l => l.NetAmount));
        var vat = Money.Round(d.Lines.Sum(l => l.VatAmount));
        string? tn = null, ph = null;
        if (d.SupplierId is { } sid && _suppliers.TryGetValue(sid, out var e))
        {
            tn = e.Dto.TaxNumber;
            // The real phone is shown only to users holding the protected-fields permission;
            // everyone else sees the masked number.
            ph = _session.Has(Galvotec.Pos.Contracts.Permission.StockManage) ? e.Phone : e.Dto.PhoneMasked;
        }

        return new PurchaseDraftDto(d.Id, d.Code, d.Number, d.Status, d.BusinessDate, d.CreatedAt, d.CreatedBy, d.WarehouseId ?? DefaultWarehouseId, _warehouses.GetValueOrDefault(d.WarehouseId ?? DefaultWarehouseId)?.Name, d.SupplierId, d.SupplierName, d.Notes, d.DueDate, net, vat, net + vat, d.PostedDocumentId, d.InvoiceNo, d.PostedAt, d.CancelReason, d.Lines.ToList(), d.SlipNo, d.SentAt, d.ReceivedAt, tn, ph, null, _settings.RestaurantName);
    }

    private DemoDraft Draft(Guid id) => _purchaseDrafts.FirstOrDefault(d => d.Id == id) ?? throw Fail(S.MsgPurchaseDraftMissing, S.HintPurchaseDraftNotFound, HttpStatusCode.NotFound);
}
