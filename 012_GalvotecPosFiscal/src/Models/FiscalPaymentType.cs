namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Arayüz belgesindeki coarse enum. Ayrıntı vendor adapter'ında tutulur.
/// </summary>
public enum FiscalPaymentType
{
    /// <summary>
    /// Cash is 0, so a payment whose type is never set counts as cash.
    /// </summary>
    Cash = 0,
    Card = 1,
    MealCard = 2,
    Other = 3
}
