/*
 * Converts stored QR table requests to API and realtime shapes and turns an order request into a
 * real order. Request lines are kept as a JSON string on the entity: SerializeLines writes it at
 * ingest, and Lines reads it back for DTOs, events and acceptance. AcceptAsync relies on
 * OrderService to build the order, then marks the request accepted in the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

public static class QrRequestMapping
{
    public static readonly Guid QrUserId = new("53bb09e5-fd88-7f19-54fd-58ebc0e12d4d");
    public const string QrUserName = "QR Menü (misafir)";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options are used
    /// for writing and reading, so stored JSON round-trips.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static IReadOnlyList<QrCloudOrderLine> Lines(QrTableRequest r)
    {
        // Missing, empty, null-literal or malformed JSON all yield no lines rather than an
        // exception, so a bad row still renders.
        if (string.IsNullOrEmpty(r.LinesJson)) return Array.Empty<QrCloudOrderLine>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<QrCloudOrderLine>>(r.LinesJson, JsonOpts) ?? new List<QrCloudOrderLine>();
        }
        catch (System.Text.Json.JsonException) { return Array.Empty<QrCloudOrderLine>(); }
    }

    public static string SerializeLines(IReadOnlyList<QrCloudOrderLine> lines)
        => System.Text.Json.JsonSerializer.Serialize(lines, JsonOpts);

    public static QrTableRequestDto ToDto(QrTableRequest r) => new(
        r.Id, r.TableId, r.TableName, (QrTableRequestKind)r.Kind, (QrTableRequestStatus)r.Status, r.CreatedAt, r.ReceivedAt, r.Note,
        Lines(r).Select(l => new QrTableRequestLineDto(l.ProductId, l.ProductName, l.PortionName,
            l.ModifierNames, l.Quantity, l.Note, l.UnitPrice)).ToList(),
        r.DisplayTotal,
        r.HandledByName, r.HandledAt, r.Message, r.OrderId);

    /// <summary>
    /// The item count is the sum of line quantities, so lines of 2 and 3 report 5.
    /// </summary>
    public static TableRequestEvent Event(QrTableRequest r, int openForTable, DateTimeOffset at) => new(
        r.Id, r.TableId, r.TableName, (QrTableRequestKind)r.Kind, (QrTableRequestStatus)r.Status, Lines(r).Sum(l => l.Quantity), openForTable, at);

    public static async Task<OrderDto> AcceptAsync(PosDbContext db, OrderService orders, QrTableRequest r,
        OpContext ctx, bool sendToKitchen, CancellationToken ct)
    {
        // Only an order request that is still open can be accepted; waiter calls and requests
        // already handled are rejected as validation errors.
        if (r.Kind != QrRequestKind.Order || !r.IsOpen)
            throw new RequestValidationException(new Dictionary<string, string[]>
                { ["status"] = ["Bu istek sipariş olarak onaylanamaz."] });
        // A request whose table code matched no table was stored with a null TableId, and it
        // cannot become an order.
        if (r.TableId is not { } realTableId)
            throw new RequestValidationException(new Dictionary<string, string[]>
                { ["tableId"] = ["Top-select: kaynak sipariş için masa seçilmeli."] });
        var lines = Lines(r).Select(l => new AddLineRequest
        {
            ProductId = l.ProductId,
            PortionId = l.PortionId,
            Quantity = l.Quantity,
            ModifierIds = l.ModifierIds.ToList(),
            Note = string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim()
        }).ToList();
        if (lines.Count == 0)
            throw new RequestValidationException(new Dictionary<string, string[]>
                { ["lines"] = ["İstekte sipariş satırı yok."] });
        // The order is created first. The request is then marked accepted with that order id and
        // saved.
        // The lines join the table's open order, or open a new dine-in order on the table.
        var openOrderId = await db.Orders.AsNoTracking()
            .Where(o => o.TableId == realTableId && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid))
            .Select(o => (Guid?)o.Id).FirstOrDefaultAsync(ct);
        // With no Open or PartiallyPaid order on the table, the new dine-in order carries the
        // request's note.
        var order = openOrderId is { } orderId
            ? await orders.AddLinesAsync(orderId, new AddLinesRequest { Lines = lines, SendToKitchen = sendToKitchen }, ct)
            : await orders.OpenAsync(new OpenOrderRequest
            {
                Type = OrderType.DineIn, TableId = realTableId, Note = r.Note, Lines = lines, SendToKitchen = sendToKitchen
            }, ct);
        // If OrderService throws, this line is never reached, so the request is not marked
        // accepted without an order id.
        r.Accept(order.Id, ctx.UserId, ctx.UserName, ctx.Now);
        await db.SaveChangesAsync(ct);
        return order;
    }

    /// <summary>
    /// Open means New or Delivered. A null table returns 0 without querying.
    /// </summary>
    public static Task<int> OpenCountAsync(PosDbContext db, Guid? tableId, CancellationToken ct)
    {
        if (tableId is not { } masa) return Task.FromResult(0);
        // When called from ingest after the batch is saved, this count includes the request being
        // announced.
        return db.QrTableRequests.CountAsync(r => r.TableId == masa && (r.Status == QrRequestStatus.New || r.Status == QrRequestStatus.Delivered), ct);
    }
}
