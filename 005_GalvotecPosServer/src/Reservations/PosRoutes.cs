using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Rezervasyon ve set menü uçlarının yolları. Grup önekleri <see cref="PosApi.Routes"/>'tan gelir;
/// diğerleri gruba göreli olup istemcinin kurduğu yollarla (PosApi.Routes.Reservation(id) + "/arrive" vb.)
/// aynı kalmalıdır.
/// </summary>
public static class PosRoutes
{
    public const string TagReservations = "Rezervasyon";

    public const string Reservations = PosApi.Routes.Reservations;
    public const string SetMenus = PosApi.Routes.SetMenus;

    public const string None = "";
    public const string ReservationAvailability = "/availability";
    public const string ReservationSettings = "/settings";
    public const string ReservationSummary = "/summary";
    public const string PreOrderPendingForOrder = "/pending-pre-orders";

    public const string ReservationById = "/{id:guid}";
    public const string ReservationArrive = ReservationById + "/arrive";
    public const string ReservationNoShow = ReservationById + "/no-show";
    public const string ReservationCancel = ReservationById + "/cancel";
    public const string ReservationPreOrder = ReservationById + "/pre-order";
    public const string ReservationDeposit = ReservationById + "/deposit";
    public const string ReservationDepositRefund = ReservationDeposit + "/refund";
    public const string ReservationTransfer = ReservationPreOrder + "/transfer";
    public const string ReservationPreOrderSeat = ReservationPreOrder + "/seat";
    public const string ReservationPreOrderDismiss = ReservationPreOrder + "/dismiss";
}
