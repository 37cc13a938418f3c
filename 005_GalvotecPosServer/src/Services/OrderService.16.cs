using Galvotec.Pos.Core.Catalog;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Fiscal;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Sales;
using Galvotec.Pos.Core.Tables;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Delivery;
using Galvotec.Pos.Server.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>Sipariş / masa işlemleri: yeni sipariş açma, kalem yönetimi, mutfağa gönderme, ödeme ve iptal.</summary>
public sealed partial class OrderService
{
    public async Task<OrderFiscalStatusDto?> GetFiscalStatusAsync(Guid id, CancellationToken ct = default)
    {
        var order = await LoadAsync(id, ct, false);
        var latest = await fiscalJobs.GetLatestAsync(id, ct);

        return new OrderFiscalStatusDto(
            order.Id,
            order.OrderNo,
            order.Status,
            order.Balance,
            order.FiscalRecoveryRequired,
            order.FiscalRecoveryNote,
            order.FiscalReceiptNo,
            latest is not null && latest.Status == FiscalJobStatus.Pending,
            latest);
    }

    /// <summary>
    /// Returns lines in the three kitchen states, from sent to ready, with product, customer, order
    /// and recipe data joined in one query.
    /// </summary>
    public async Task<IReadOnlyList<KitchenLineDto>> ListKitchenLinesAsync(string? station, CancellationToken ct = default)
    {
        var rows = await db.OrderLines
            .AsNoTracking()
            .Where(l => l.WorkflowState == LineWorkflowState.SentToKitchen
                        || l.WorkflowState == LineWorkflowState.Preparing
                        || l.WorkflowState == LineWorkflowState.Ready)
            .Where(l => station == null || l.KitchenStation == station)
            .Join(db.Products.AsNoTracking(), l => l.ProductId, p => p.Id,
                  (l, p) => new { Line = l, Product = p })
            .GroupJoin(db.ProductRecipes.AsNoTracking(), x => x.Product.Id, r => r.OutputProductId,
                       (x, recipes) => new { x.Line, x.Product, Recipe = recipes.FirstOrDefault() })
            .GroupJoin(db.Orders.AsNoTracking(), x => x.Line.OrderId, o => o.Id,
                       (x, orders) => new
                       {
                           x.Line,
                           x.Product,
                           x.Recipe,
                           OrderInfo = orders.FirstOrDefault()
                       })
            .Join(db.PosCustomers.AsNoTracking(), x => x.Line.CustomerId, c => c.Id,
                  (x, customer) => new
                  {
                      x.Line.Id,
                      x.Line.OrderId,
                      x.Line.Quantity,
                      CustomerId = x.Line.CustomerId,
                      CustomerName = customer.Name,
                      x.Line.WorkflowState,
                      x.Line.KitchenStation,
                      x.Line.KitchenStatus,
                      x.Line.KitchenPrinterName,
                      x.OrderInfo.OrderNo,
                      x.OrderInfo.TableServiceName,
                      x.OrderInfo.Type,
                      ProductName = x.Product.Name,
                      x.Recipe
                  })
            .ToListAsync(ct);

        // Recipe is read only for lines that are Preparing or Ready; the null-forgiving access
        // assumes every such product has a ProductRecipes row whose OutputProductId matches, and
        // otherwise this throws a NullReferenceException. SentToKitchen lines get a null recipe
        // whatever the data holds.
        return rows.Select(r => new KitchenLineDto(
            r.Id, r.OrderId, r.ProductName, r.Quantity, r.CustomerId, r.CustomerName,
            r.WorkflowState, r.KitchenStation, r.KitchenStatus, r.KitchenPrinterName,
            r.OrderNo, r.TableServiceName, r.Type,
            r.WorkflowState is LineWorkflowState.Preparing or LineWorkflowState.Ready
                ? new KitchenRecipeDto(r.Recipe!.Name, r.Recipe!.ItemsJson, r.Recipe!.Notes)
                : null)).ToList();
    }

    public async Task<OrderDto?> FindActiveOrderByTableAsync(Guid tableId, CancellationToken ct = default)
    {
        // If a table has more than one open or partly paid order, the one picked is not ordered,
        // so any of them may be returned.
        var activeOrderId = await db.Orders
            .AsNoTracking()
            .Where(o => o.TableId == tableId && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid))
            .Select(o => (Guid?)o.Id)
            .FirstOrDefaultAsync(ct);

        // When no order is active this returns null and GetAsync is never called.
        return activeOrderId == null ? null : await GetAsync(activeOrderId.Value, ct);
    }
}
