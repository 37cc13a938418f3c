/*
 * Request bodies a guest sends from a table QR: a call carrying a kind code and an optional note,
 * or an order made of product lines.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Masa QR'ından garson çağrısı / hesap isteği.</summary>
public sealed record QrGuestCallRequest
{
    /// <summary>"waiter" | "bill"</summary>
    public string Kind { get; init; } = QrRequestCodes.Waiter;
    public string? Note { get; init; }
}

/// <summary>Masa QR'ından gönderilen sipariş sepeti.</summary>
public sealed record QrGuestOrderRequest
{
    public List<QrGuestOrderLine> Lines { get; init; } = new();
    public string? Note { get; init; }
}

public sealed record QrGuestOrderLine
{
    public Guid ProductId { get; init; }
    public Guid? PortionId { get; init; }
    public List<Guid> ModifierIds { get; init; } = new();
    /// <summary>
    /// Defaults to one item when a line leaves out the quantity.
    /// </summary>
    public int Qty { get; init; } = 1;
    public string? Note { get; init; }
}
