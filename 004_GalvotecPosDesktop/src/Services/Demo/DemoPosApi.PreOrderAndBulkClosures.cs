using System.Net;
using System.Text;
using baa;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private sealed partial class SavePreOrderClosure
    {
        internal ReservationPreOrderDto SavePreOrder()
        {
            PreOrderScope scope = new PreOrderScope();
            scope.call = this;
            owner.GetUser(Permission.ManageSettings, null);
            scope.r = owner._reservations.GetValueOrDefault(reservationId) ?? throw A(gaz.aIm(), gaz.Bkh(), HttpStatusCode.NotFound);
            if (scope.r.Status != ReservationStatus.Pending)
            {
                throw A(gaz.BkI(), gaz.Bki(), HttpStatusCode.Conflict);
            }
            ReservationPreOrderDto valueOrDefault = owner._preOrders.GetValueOrDefault(reservationId);
            DateTimeOffset? transferredAt = valueOrDefault?.TransferredAt;
            // A pre-order already transferred can no longer be edited.
            if (transferredAt.HasValue)
            {
                throw A(gaz.BkJ(), gaz.Bkj(), HttpStatusCode.Conflict);
            }
            transferredAt = valueOrDefault?.KitchenTicketSentAt;
            // Once a kitchen ticket was sent, saving again needs a manager override with the given
            // PIN.
            if (transferredAt.HasValue)
            {
                owner.GetUser(Permission.ManageSettings, approvalPin);
            }

            // Seat numbers must lie in 1 to the reservation's seat count; a null seat is always
            // accepted.
            if (req.Lines.Any(scope.IsSlotOutOfRange))
            {
                throw A(gaz.Bkg(), gaz.BkK(), HttpStatusCode.UnprocessableEntity);
            }

            SetMenuDto setMenuDto = req.SetMenuId.HasValue ? (owner._setMenus.GetValueOrDefault(req.SetMenuId.Value) ?? throw A(gaz.aIm(), gaz.Bkk(), HttpStatusCode.NotFound)) : null;
            scope.prices = req.Lines.Select(LinePrice).ToArray();
            scope.overrides = new SetPriceShare[req.Lines.Count];
            if (setMenuDto != null)
            {
                List<PreOrderLineRequest> lines = req.Lines;
                // Only set-menu lines are shared out, grouped by SlotNo so each seat's lines
                // divide one PerPersonPrice; lines without a slot form one shared group keyed by
                // null.
                foreach (IGrouping<int?, (PreOrderLineRequest l, int i)> item in lines.Select((PreOrderLineRequest l, int i) => (l, i)).Where(x => x.l.FromSetMenu).GroupBy(x => x.l.SlotNo))
                {
                    List<(PreOrderLineRequest l, int i)> list = item.ToList();
                    IReadOnlyList<SetPriceShare> readOnlyList = SetPriceDistribution.Distribute(setMenuDto.PerPersonPrice, list.Select(scope.priceQuantity ?? (scope.priceQuantity = scope.ToPriceQuantity)).ToList());
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Shares come back in the order of the list passed in, so index i maps
                        // back to the original request position kept in the tuple.
                        scope.overrides[list[i].i] = readOnlyList[i];
                    }
                }
            }

            // Lines without a seat sort after every numbered seat because null maps to
            // int.MaxValue.
            List<PreOrderLineDto> lines2 = req.Lines.SelectMany((PreOrderLineRequest l, int i) => scope.BuildLines(l, i)).OrderBy(l => l.SlotNo ?? int.MaxValue).ToList();
            // The kitchen deadline is the reservation time minus the lead minutes; the print time
            // is stamped now only when printing was requested, otherwise the earlier value is
            // carried over.
            ReservationPreOrderDto result = (owner._preOrders[reservationId] = new ReservationPreOrderDto(reservationId, setMenuDto?.Id, setMenuDto?.Name, setMenuDto?.PerPersonPrice, req.KitchenLeadMinutes, scope.r.StartsAt.AddMinutes(-req.KitchenLeadMinutes), valueOrDefault?.KitchenTicketSentAt, req.PrintPrepTicket ? DateTimeOffset.Now : valueOrDefault?.PrepTicketPrintedAt, null, null, req.Note, lines2, lines2.Sum((PreOrderLineDto l) => l.Total), valueOrDefault?.Deposit, false, null, null));
            owner._realtime?.A(new ReservationChangedEvent(scope.r.A, scope.r.TableId, gaz.BkL(), scope.r.StartsAt, DateTimeOffset.Now));
            return result;
        }

        internal decimal LinePrice(PreOrderLineRequest l)
        {
            return owner.a(l.ProductId, l.PortionId);
        }
    }

    private sealed class PreOrderScope
    {
        public ReservationState r;

        public decimal[] prices;

        public SetPriceShare[] overrides;

        public SavePreOrderClosure call;

        public Func<(PreOrderLineRequest l, int i), (decimal unitPrice, decimal quantity)> priceQuantity;

        /// <summary>
        /// Only set slots are range-checked; null returns false.
        /// </summary>
        internal bool IsSlotOutOfRange(PreOrderLineRequest l) { int slot; return l.SlotNo is int valueOrDefault ? (slot = valueOrDefault) < 1 || slot > r.PartySize : false; }internal (decimal unitPrice, decimal quantity) ToPriceQuantity((PreOrderLineRequest l, int i) x) { return (unitPrice: prices[x.i], quantity: x.l.Quantity); }internal IEnumerable<PreOrderLineDto> BuildLines(PreOrderLineRequest l, int i)
        {
            PreOrderLineScope inst = new PreOrderLineScope();
            inst.scope = this;
            inst.line = l;
            inst.product = call.owner._products[inst.line.ProductId];
            if (inst.line.PortionId.HasValue)
            {
                inst.portionId = inst.line.PortionId.GetValueOrDefault();
                inst.portion = inst.product.Portions.FirstOrDefault(inst.IsPortion)?.Name;
            }
            else
            {
                inst.portion = null;
            }
            SetPriceShare setPriceShare = overrides[i];
            decimal? splitUnitPrice;
            if (setPriceShare != null && (splitUnitPrice = setPriceShare.SplitUnitPrice) != null)
            {
                decimal valueOrDefault = splitUnitPrice.GetValueOrDefault();
                // A split share yields two lines: Quantity minus one units at the share's
                // UnitPrice and one unit at SplitUnitPrice, so the leftover from dividing the set
                // price lands on a single unit. Example: a share of 3 units at 10.33 with split
                // 10.34 gives 2 x 10.33 and 1 x 10.34.
                return new PreOrderLineDto[2]
                {
                    inst.CreateLine(inst.line.Quantity - decimal.One, setPriceShare.UnitPrice),
                    inst.CreateLine(decimal.One, valueOrDefault)
                };
            }

            // Lines outside any set-menu group have no override and keep their own catalogue
            // price.
            return new PreOrderLineDto[1] { inst.CreateLine(inst.line.Quantity, overrides[i]?.UnitPrice ?? prices[i]) };
        }
    }

    private sealed class PreOrderLineScope
    {
        public Guid portionId;

        public PreOrderLineRequest line;

        public ProductDto product;

        public string? portion;

        public PreOrderScope scope;

        internal bool IsPortion(PortionDto x) { return x.Id == portionId; }internal PreOrderLineDto CreateLine(decimal quantity, decimal basePrice)
        {
            // Modifier prices are added to the base, and the line total is rounded to cents with
            // halves away from zero.
            decimal unitPrice = basePrice + scope.call.owner.A(line.ModifierIds);
            // A null modifier list is stored as an empty list so the line never holds null.
            return new PreOrderLineDto(Guid.NewGuid(), line.SlotNo, product.Id, product.Name, line.PortionId, portion, quantity, line.ModifierIds ?? new List<Guid>(), null, line.Note, unitPrice, Math.Round(unitPrice * quantity, 2, MidpointRounding.AwayFromZero), line.FromSetMenu);
        }
    }

    private sealed class BulkUndoScope
    {
        public DemoPosApi api;

        public IdempotencyToken idem;

        public ProductBulkUndoRequest r;

        public Func<ProductBulkResultDto> applyCallback;

        internal ProductBulkResultDto Run()
        {
            api.GetUser(Permission.ManageMenu, null);
            api.Q();
            return api.A(idem, Apply);
        }

        internal ProductBulkResultDto Apply()
        {
            int num = 0;
            foreach (ProductBulkSnapshot item in r.Items)
            {
                // Products deleted since the snapshot are skipped and counted in the second result
                // number.
                if (!api._products.TryGetValue(item.ProductId, out var value))
                {
                    continue;
                }

                // With a Kind set, only that kind of field is restored, and a null result counts
                // as skipped rather than applied.
                if (r.Kind.HasValue)
                {
                    ProductBulkKind valueOrDefault = r.Kind.GetValueOrDefault();
                    ProductDto productDto = api.A(value, item, valueOrDefault);
                    if (productDto != null)
                    {
                        api._products[value.Id] = productDto;
                        num++;
                    }

                    continue;
                }

                Dictionary<Guid, decimal> old = item.Portions.ToDictionary((ProductBulkPortionPrice x) => x.PortionId, (ProductBulkPortionPrice x) => x.Price);
                Dictionary<Guid, ProductDto> dictionary = api._products;
                Guid id = value.Id;
                ProductDto productDto2 = value with
                {
                    CategoryId = item.CategoryId,
                    TaxRateId = item.TaxRateId
                };
                // If the snapshot's tax rate no longer exists, the product's current percent is
                // kept.
                productDto2.TaxRatePercent = (api._taxRates.TryGetValue(item.TaxRateId, out var value2) ? value2.RatePercent : value.TaxRatePercent);
                productDto2.KitchenStation = item.KitchenStation;
                // An empty extra-station list is stored as null, matching the form used elsewhere
                // for "no extras".
                productDto2.ExtraStations = item.ExtraStations is { Count: >0 } extraStations ? item.ExtraStations : null;
                productDto2.Price = item.Price;
                productDto2.Portions = (from x in value.Portions
                                        select x with { Price = (old.TryGetValue(x.Id, out var value3) ? value3 : x.Price) }).ToList();
                // An empty channel price list in the snapshot clears channel prices to null.
                productDto2.ChannelPrices = ((item.ChannelPrices.Count != 0) ? ((IReadOnlyList<ProductChannelPriceDto>)(from c in item.ChannelPrices
                                                                                                                        select new ProductChannelPriceDto(c.PortionId, c.Channel, c.Price)).ToList()) : null);
                dictionary[id] = productDto2;
                num++;
            }

            api.BumpMenuVersion();
            return new ProductBulkResultDto(num, r.Items.Count - num, Array.Empty<ProductBulkLineDto>(), Array.Empty<ProductBulkSnapshot>());
        }
    }

    private sealed class PortionPriceRestore
    {
        public Dictionary<Guid, decimal> old;

        internal PortionDto WithRestoredPrice(PortionDto x) { decimal value; return x with { Price = (old.TryGetValue(x.Id, out value) ? value : x.Price) }; }
    }

    private sealed class StationReplace
    {
        public HashSet<string> from;

        public string? to;

        internal List<string>? Replace(string main, IReadOnlyList<string>? extras)
        {
            List<string> seq = new List<string>();
            // A null main station leaves the sequence empty, so extras alone never trigger a
            // replacement.
            if (main != null)
            {
                seq.Add(main);
                seq.AddRange(extras ?? Array.Empty<string>());
            }

            // Null means nothing matched, so the caller can leave the product untouched.
            if (!seq.Any((string s) => from.Contains(s)))
            {
                return null;
            }

            // Matching stations become the target, or are dropped when the target is null;
            // duplicates are removed case-insensitively while keeping first order.
            return seq.SelectMany((string s) => from.Contains(s) ? ((to != null) ? new string[1] { to } : Array.Empty<string>()) : new string[1] { s }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    private sealed class SnapshotRestore
    {
        public ProductBulkSnapshot s;

        public ProductBulkSnapshot? a;

        internal ProductDto? RestoreStations(ProductDto x)
        {
            ProductDto result = x with { KitchenStation = s.KitchenStation };
            result.ExtraStations = s.ExtraStations is { Count: >0 } extraStations ? s.ExtraStations : null;
            return result;
        }

        internal ProductChannelPriceDto RestoreChannelPrice(ProductChannelPriceDto c)
        {
            decimal? num = A(s.ChannelPrices, c);
            if (num.HasValue)
            {
                decimal valueOrDefault = num.GetValueOrDefault();
                // Without an after-snapshot the old price is restored unconditionally.
                if (a == null)
                {
                    return c with { Price = valueOrDefault };
                }

                decimal? num2 = A(a.ChannelPrices, c);
                decimal price = c.Price;
                // With an after-snapshot the old price comes back only when the current price
                // still equals the after value, so edits made since the bulk change are kept.
                if (num2.GetValueOrDefault() == price & num2 != null)
                {
                    return c with { Price = valueOrDefault };
                }
            }

            return c;
        }
    }

    private sealed class PortionPriceRevert
    {
        public Dictionary<Guid, decimal> old;

        public Dictionary<Guid, decimal>? after;

        /// <summary>
        /// A portion is reverted only if it has an old price and, when an after map exists, its
        /// current price still equals the recorded after price.
        /// </summary>
        internal PortionDto Revert(PortionDto x) { decimal value; decimal value2; return (!old.TryGetValue(x.Id, out value) || (after != null && (!after.TryGetValue(x.Id, out value2) || !(value2 == x.Price)))) ? x : (x with { Price = value }); }
    }

    private sealed class NameLists
    {
        public List<string> start;

        public List<string> names;

        public List<string> group;

        /// <summary>
        /// An empty list falls back to the group names plus a suffix, or to a fixed text when the
        /// group is empty too.
        /// </summary>
        internal bool NotInStart(string n) { return !start.Contains(n, StringComparer.OrdinalIgnoreCase); }internal bool NotInNames(string s) { return !names.Contains(s, StringComparer.OrdinalIgnoreCase); }internal string Describe(List<string> l) { return (l.Count > 0) ? string.Join(gaz.aeH(), l) : ((group.Count <= 0) ? gaz.aIk() : (string.Join(gaz.aeH(), group) + gaz.BkR())); }
    }

    private sealed class BulkPriceChange
    {
        public ProductBulkRequest r;

        internal decimal Apply(decimal v) { return MenuPriceMath.Apply(v, r.Percent, r.RoundTo); }internal PortionDto ApplyToPortion(PortionDto x)
        {
            return x with { Price = Apply(x.Price) };
        }

        internal ProductChannelPriceDto ApplyToChannel(ProductChannelPriceDto c)
        {
            return c with { Price = Apply(c.Price) };
        }
    }

    private sealed class CouponExport
    {
        public DemoPosApi api;

        public Guid promotionId;

        public Func<CouponDto, bool> filter;

        internal byte[] BuildCsv()
        {
            StringBuilder stringBuilder = new StringBuilder(gaz.Bku());
            foreach (CouponDto item in api._coupons.Where(filter ?? (filter = MatchesPromotion)))
            {
                // Unlimited coupons with no MaxUses print a fixed placeholder; missing dates print
                // as empty fields.
                stringBuilder.Append($"{item.Code}{gaz.Bfo()}{item.MaxUses?.ToString() ?? gaz.BkV()}{gaz.Bfo()}{item.UsedCount}{gaz.Bfo()}{item.RemainingUses}{gaz.Bfo()}{item.ValidFrom?.ToString(gaz.TT())}{gaz.Bfo()}{item.ValidTo?.ToString(gaz.TT())}{gaz.Bfo()}{(item.IsActive ? gaz.BkW() : gaz.Bkv())}{gaz.Bfo()}{item.BatchLabel}{gaz.aEE()}");
            }

            // A UTF-8 byte-order mark is prepended so spreadsheet programs detect the encoding.
            return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(stringBuilder.ToString())).ToArray();
        }

        internal bool MatchesPromotion(CouponDto c)
        {
            return c.PromotionId == promotionId;
        }
    }

    private sealed partial class PromotionPreviewClosure
    {
        public PromotionPreviewRequest request;

        public DemoPosApi owner;

        public Func<PromotionPreviewLine, PromotionPreviewLineResult> abgx;
    }
}
