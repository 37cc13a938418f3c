using System;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Porcja produktu z ceną udostępniana wycenie QR.
/// </summary>
/// <param name="Id">Identyfikator porcji.</param>
/// <param name="Price">Cena porcji.</param>
public sealed record QrPricedPortion(Guid Id, decimal Price);
