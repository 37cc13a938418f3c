namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Actions of a table's context menu on the floor.</summary>
public enum TableMenuAction
{
    OpenOrder,
    Pay,
    PrintBill,
    RequestBill,
    MoveTable,
    MergeTable,
    ChangeWaiter,
    Reserve,
    EditReservation,
    RemoveReservation,
    CustomerArrived,
    ShowRequests
}
