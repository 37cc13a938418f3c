/*
 * Builds the on-screen DTO for one incoming call record. It looks up a block entry by the record's
 * phone lookup hash and resolves the blocking user's name, maps the customer's addresses, and
 * classifies the delivery zone from the first address. When a customer is present and withOrders
 * is set, it also counts the customer's non-cancelled orders and loads the three newest with their
 * product summaries. All queries use AsNoTracking, so nothing is attached to the context for
 * saving.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Gelen çağrı durumu tablosu:
/// bekleyen / cevaplanan / reddedilen çağrılar.
/// </summary>
public sealed partial class IncomingCallService
{
    /// <summary>
    /// Gelen çağrı kaydından, çözülmüş müşteriyle birlikte ekranda gösterilecek DTO'yu üretir.
    /// </summary>
    public async Task<IncomingCallDto> BuildDtoAsync(IncomingCallRecord r, Customer? customer,
        CallerIdSettingsDto settings, bool withOrders, CancellationToken ct)
    {
        // Engel listesi: BlockedCaller (BlockedBy/At saha okuyabilsin diye
        // engeli ekleyen kişi de çözülür).
        BlockedCaller? block = r.PhoneLookupHash == null ? null
            : await db.BlockedCallers.AsNoTracking()
                .FirstOrDefaultAsync(x => x.PhoneLookupHash == r.PhoneLookupHash, ct);
        // The user lookup runs only when the block has a creator ID. A missing user yields a null
        // name.
        string? blockedBy = block?.CreatedByUserId is { } uid
            ? await db.Users.AsNoTracking().Where(u => u.Id == uid).Select(u => u.Name).FirstOrDefaultAsync(ct)
            : null;

        // A null customer yields an empty address list.
        var addresses = customer?.Addresses
            .Select(a => new CustomerAddressDto(a.Id, a.Title, a.AddressLine, a.District, a.City, a.Directions))
            .ToList() ?? [];

        // Only the first address is classified, and it is null when there is no customer or the
        // customer has no addresses.
        var (zone, zoneAddressId) = ClassifyZone(settings, customer?.Addresses.FirstOrDefault());

        // These defaults are returned unchanged when there is no customer or withOrders is false.
        var recentOrders = new List<IncomingCallOrderDto>();
        var customerOrderCount = 0;
        if (customer != null && withOrders)
        {
            // İptal edilmiş (Cancelled) DIŞI siparişlerin sayısı ve son 3 tanesi — müşteri durum bloğu için.
            var baseQuery = db.Orders.AsNoTracking()
                .Where(o => o.CustomerId == customer.Id && o.Status != OrderStatus.Cancelled);
            // The count uses the same filter as the list below. A customer with 10 such orders
            // reports 10, while RecentOrders holds at most 3.
            customerOrderCount = await baseQuery.CountAsync(ct);
            // Orders are sorted newest first by OpenedAt, so Take(3) keeps the latest three.
            var orders = await baseQuery
                .OrderByDescending(o => o.OpenedAt)
                .Take(3)
                .Select(o => new { o.Id, o.OrderNo, o.OpenedAt, o.Type, o.TotalAmount })
                .ToListAsync(ct);

            // The line query loads lines for all three orders in one round trip, not one query per
            // order.
            var ids = orders.Select(o => o.Id).ToList();
            // İptal (9) dışı satırların ürün adları toplanır.
            var lines = await db.OrderLines.AsNoTracking()
                .Where(l => ids.Contains(l.OrderId) && l.Status != LineStatus.Voided)
                .Select(l => new { l.OrderId, l.ProductName, l.Quantity })
                .ToListAsync(ct);

            // Product entries are joined with ", ", for example "Pizza x2, Cola x1". An order with
            // no remaining lines gets an empty string.
            recentOrders = orders
                .Select(o => new IncomingCallOrderDto(o.Id, o.OrderNo, o.OpenedAt, o.Type,
                    o.TotalAmount,
                    lines.Where(l => l.OrderId == o.Id)
                        .Select(l => l.ProductName + " x" + l.Quantity).Aggregate("", (a, b) => a.Length == 0 ? b : a + ", " + b)))
                .ToList();
        }

        // PhoneText falls back to an empty string, while PhoneValid depends only on whether a
        // phone was captured. The account balance is exposed only when the customer's account is
        // enabled.
        return new IncomingCallDto
        {
            Id = r.Id,
            Line = r.Line,
            LineName = CallerIdSettingsStore.LineName(settings, r.Line),
            PhoneText = FormatPhone(r.Phone) ?? string.Empty,
            PhoneValid = r.Phone != null,
            ReceivedAt = r.ReceivedAt,
            Status = (IncomingCallStatus)r.State,
            HandledAt = r.HandledAt,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name,
            CustomerNote = customer?.Note,
            CustomerAccountBalance = customer is { IsAccountEnabled: true } ? customer.AccountBalance : null,
            CustomerOrderCount = customerOrderCount,
            Addresses = addresses,
            RecentOrders = recentOrders,
            Zone = zone,
            ZoneAddressId = zoneAddressId,
            IsBlocked = block != null,
            BlockReason = block?.Reason,
            BlockedBy = blockedBy,
            BlockedAt = block?.CreatedAt,
            IsTest = r.IsTest,
        };
    }
}
