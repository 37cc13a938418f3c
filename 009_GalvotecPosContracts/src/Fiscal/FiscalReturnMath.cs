using System;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Domaine: partage le reste et le dernier centime d'un retour partiel entre client et serveur.
/// </summary>
public static class FiscalReturnMath
{
    /// <summary>
    /// Stratégie: le dernier retour prend tout le reste de la ligne; sinon montant au prorata.
    /// </summary>
    public static decimal Amount(ReturnableLineDto line, decimal quantity)
    {
        return Amount(line.Quantity, line.Amount, line.ReturnedQuantity, line.ReturnedAmount, quantity);
    }

    /// <summary>
    /// Même stratégie à partir des valeurs numériques de la ligne.
    /// </summary>
    public static decimal Amount(
        decimal lineQuantity, decimal lineAmount, decimal returnedQuantity, decimal returnedAmount,
        decimal quantity)
    {
        var remainingQuantity = lineQuantity - returnedQuantity;
        var remainingAmount = lineAmount - returnedAmount;
        // A return covering the remaining quantity takes the whole remaining amount, so rounding
        // cents land here. For example, 10.00 over 3 units refunds 3.33, then 3.33, then 3.34.
        if (quantity >= remainingQuantity) return remainingAmount;
        // Guards the division below against a zero quantity.
        if (lineQuantity <= 0) return 0m;
        // The cap keeps a rounded share from exceeding what is left.
        return Math.Min(remainingAmount,
            Math.Round(lineAmount * quantity / lineQuantity, 2, MidpointRounding.AwayFromZero));
    }
}
