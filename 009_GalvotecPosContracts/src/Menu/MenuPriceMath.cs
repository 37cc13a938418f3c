namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Toplu yüzde zammı fiyat hesabı. Fiyat yüzde kadar artırılır; roundTo verilmişse
/// sonuç roundTo'nun en yakın katına yuvarlanır, en son 2 haneye yuvarlanır.
/// </summary>
public static class MenuPriceMath
{
    /// <summary>
    /// Non-positive prices come back unchanged, so free or placeholder items are never raised.
    /// </summary>
    public static decimal Apply(decimal price, decimal percent, decimal roundTo)
    {
        if (price <= 0m)
        {
            return price;
        }

        var result = price * (100m + percent) / 100m;

        if (roundTo > 0m)
        {
            // Example: 97 at 10% is 106.7; with roundTo 5 that is 21.34 steps, rounded to 21,
            // giving 105.
            result = Math.Round(result / roundTo, MidpointRounding.AwayFromZero) * roundTo;
        }

        if (result <= 0m)
        {
            // A cut of 100% or more never yields zero; the floor is one roundTo step or 0.01.
            result = roundTo > 0m ? roundTo : 0.01m;
        }

        return Math.Round(result, 2, MidpointRounding.AwayFromZero);
    }
}
