namespace Galvotec.Pos.Core.QrMenu;

/// <summary>QR masa talebinin türü; sayılar istemci sözleşmesindekilerle aynıdır.</summary>
public enum QrRequestKind
{
    Waiter = 1,
    Bill = 2,
    Order = 3
}

/// <summary>
/// New and Delivered are open (<see cref="QrTableRequest.IsOpen"/>); a rejected waiter call is
/// Cancelled.
/// </summary>
public enum QrRequestStatus
{
    New = 0,
    Delivered = 1,
    Accepted = 2,
    Rejected = 3,
    Done = 4,
    Cancelled = 5
}
