using System.Globalization;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Trasy API klienta POS.
/// </summary>
public static class ClientRoutes
{
    public static string Order(Guid id) => $"{ApiRoutes.ClientOrders}/{id}";
    public static string OrderLines(Guid id) => Order(id) + "/lines";
    public static string OrderLine(Guid id, Guid lineId) => $"{ApiRoutes.ClientOrders}/{id}/lines/{lineId}";
    public static string OrderLineVoid(Guid id, Guid lineId) => OrderLine(id, lineId) + "/void";
    public static string OrderLineComp(Guid id, Guid lineId) => OrderLine(id, lineId) + "/comp";
    public static string OrderLineDiscount(Guid id, Guid lineId) => OrderLine(id, lineId) + "/discount";
    public static string OrderDiscount(Guid id) => Order(id) + "/discount";
    public static string OrderSend(Guid id) => Order(id) + "/send";
    public static string OrderTimeCharge(Guid id) => Order(id) + "/time-charge";
    public static string OrderMove(Guid id) => Order(id) + "/move";
    public static string OrderMerge(Guid id) => Order(id) + "/merge";
    public static string OrderSplit(Guid id) => Order(id) + "/split";
    public static string OrderSplitPreview(Guid id) => Order(id) + "/split-preview";
    public static string OrderWaiter(Guid id) => Order(id) + "/waiter";
    public static string OrderRequestBill(Guid id) => Order(id) + "/request-bill";
    public static string OrderClose(Guid id) => Order(id) + "/close";
    public static string OrderPayments(Guid id) => Order(id) + "/payments";
    public static string OrderPaymentVoid(Guid id, Guid paymentId) => Order(id) + $"/payments/{paymentId}/void";
    public static string OrderCancel(Guid id) => Order(id) + "/cancel";
    public static string TableCancelReservation(Guid tableId) => $"{ApiRoutes.TablesRead}/{tableId}/cancel-reservation";
    public static string CashSessionCurrent => ApiRoutes.CashSessionsCurrent;
    public static string CashSessionOpen => ApiRoutes.CashSessionsOpen;
    public static string CashSessionMovements(Guid id) => $"{ApiRoutes.CashSessions}/{id}/movements";
    public static string CashSessionClose(Guid id) => $"{ApiRoutes.CashSessions}/{id}/close";
    public static string CashOpsWithdrawal(Guid id) => $"{ApiRoutes.CashSessions}/{id}/withdrawal";
    public static string CashOpsOwnerDraw(Guid id) => $"{ApiRoutes.CashSessions}/{id}/owner-draw";
    public static string CashOpsOpenWithdrawals => ApiRoutes.CashOpsOpenWithdrawals;
    public static string CashOpsSettle(Guid movementId) => $"{ApiRoutes.CashOpsSettle}{movementId}/settle";
    public static string CashOpsWithdrawalReport => ApiRoutes.CashOpsWithdrawalReport;
    public static string CashOpsWithdrawalSettings => ApiRoutes.CashOpsWithdrawalSettings;
    public static string CashOpsOwnerReport => ApiRoutes.CashOpsOwnerReport;
    public static string CashOpsReverse(Guid movementId) => $"{ApiRoutes.CashOpsReverse}{movementId}/reverse";
    public static string CashOpsRegisters => ApiRoutes.CashOpsRegisters;
    public static string CashOpsRegister(Guid id) => $"{ApiRoutes.CashOpsRegisters}/{id}";
    public static string CashOpsOwnerAccounts => ApiRoutes.CashOpsOwnerAccounts;
    public static string CashOpsOwnerAccount(Guid id) => $"{ApiRoutes.CashOpsOwnerAccounts}/{id}";
    public static string CustomerAddresses(Guid id) => $"{ApiRoutes.CustomersRead}/{id}/addresses";
    public static string UserResetPin(Guid id) => $"{ApiRoutes.Users}/{id}/reset-pin";
    public static string OrderReopen(Guid id) => Order(id) + "/reopen";
    public static string FiscalRecoveryResolve(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalRecoveryResolveFormat, id);
    public static string FiscalDocument(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.FiscalDocumentFormat, id);
    public static string PrintBill(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.PrintBillFormat, id);
    public static string ProductImage(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.ProductImageFormat, id);
    public static string PrintJob(Guid id) => $"{ApiRoutes.PrintJobs}/{id}";
    public static string PrintJobRetry(Guid id) => PrintJob(id) + "/retry";
    public static string DeliveryOrder(Guid id) => $"{ApiRoutes.DeliveryOrders}/{id}";
    public static string DeliveryMapping(Guid id) => $"{ApiRoutes.DeliveryMappings}/{id}";
    public static string OrderLoyalty(Guid id) => string.Format(CultureInfo.InvariantCulture, ApiRoutes.OrderLoyaltyFormat, id);
    public static string LoyaltyCharge(Guid id) => OrderLoyalty(id) + "/charges";
    public static string LoyaltyEarn(Guid id) => OrderLoyalty(id) + "/earns";
    public static string LoyaltyTransactions(Guid id) => OrderLoyalty(id) + "/transactions";
    public static string LoyaltyTransaction(Guid id, Guid txId) => $"{OrderLoyalty(id)}/transactions/{txId}";
    public static string LoyaltyTransactionVoid(Guid id, Guid txId) => LoyaltyTransaction(id, txId) + "/void";
    public static string DeliveryAdvance(Guid id, Contracts.Delivery.DeliveryOrderStatus status) => status switch
    {
        Contracts.Delivery.DeliveryOrderStatus.Accepted => DeliveryOrder(id) + "/accept",
        Contracts.Delivery.DeliveryOrderStatus.Preparing => DeliveryOrder(id) + "/preparing",
        Contracts.Delivery.DeliveryOrderStatus.Ready => DeliveryOrder(id) + "/ready",
        Contracts.Delivery.DeliveryOrderStatus.Dispatched => DeliveryOrder(id) + "/dispatch",
        Contracts.Delivery.DeliveryOrderStatus.Delivered => DeliveryOrder(id) + "/deliver",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Brak trasy awansu zamówienia dostawy.")
    };
}
