namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Jedna položka QR objednávky v cloud modeli.</summary>
public sealed record QrCloudOrderLine(
	Guid ProductId,
	Guid? PortionId,
	IReadOnlyList<Guid> ModifierIds,
	int Quantity,
	string? Note,
	string ProductName,
	string? PortionName,
	IReadOnlyList<string> ModifierNames,
	decimal UnitPrice);

/// <summary>Jedna QR požiadavka v cloud modeli.</summary>
/// <param name="Id">Identifikátor požiadavky.</param>
/// <param name="TableCode">Kód stola.</param>
/// <param name="Kind">Druh požiadavky ako text.</param>
/// <param name="CreatedAt">Čas vytvorenia.</param>
/// <param name="Note">Voľný text zákazníka.</param>
/// <param name="Lines">Položky objednávky.</param>
/// <param name="DisplayTotal">Zobrazovaný celkový súčet.</param>
public sealed record QrCloudRequest(
	Guid Id,
	string TableCode,
	string Kind,
	DateTimeOffset CreatedAt,
	string? Note,
	IReadOnlyList<QrCloudOrderLine> Lines,
	decimal? DisplayTotal);

/// <summary>Dávka QR požiadaviek spolu so serverovým časom.</summary>
public sealed record QrCloudRequestBatch(
	IReadOnlyList<QrCloudRequest> Requests,
	DateTimeOffset ServerTime);

/// <summary>Zmena stavu jednej QR požiadavky.</summary>
public sealed record QrCloudRequestUpdate(
	Guid Id,
	string Status,
	string? Message);

/// <summary>Payload k potvrdeniu QR požiadaviek.</summary>
public sealed record QrCloudAckRequest
{
	/// <summary>
	/// Initialized to an empty list so a payload built or deserialized without updates has an empty
	/// Updates rather than null. The list is mutable and shared by reference through record copies
	/// made with "with", so adding to a copy's Updates also changes the original's.
	/// </summary>
	public List<QrCloudRequestUpdate> Updates { get; init; } = new();
}

/// <summary>Výsledok potvrdenia — počet upravených riadkov.</summary>
public sealed record QrCloudAckResult(int Applied);
