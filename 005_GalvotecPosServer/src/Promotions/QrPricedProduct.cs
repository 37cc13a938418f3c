using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Produkt z ceną i cennikami porcji udostępniany wycenie QR.
/// </summary>
/// <param name="Id">Identyfikator produktu.</param>
/// <param name="CategoryId">Kategoria produktu.</param>
/// <param name="Price">Cena produktu.</param>
/// <param name="IsOpenPrice">Produkt z otwartą ceną — cena podawana przez operatora.</param>
/// <param name="Portions">Cenniki porcji produktu.</param>
public sealed record QrPricedProduct(
    Guid Id,
    Guid CategoryId,
    decimal Price,
    bool IsOpenPrice,
    IReadOnlyList<QrPricedPortion> Portions);
