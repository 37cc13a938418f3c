/*
 * Splits a payment amount across order lines and stores the shares as compact JSON. Allocate keeps
 * the lines whose refunded amount is above zero and has MoneyMath split the amount by those
 * refunded amounts. It turns each non-zero part into a FiscalShareLine whose quantity is scaled by
 * the line's weight. Serialize and Parse use one-letter property names, and Parse returns an empty
 * list for blank or malformed input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

public sealed record FiscalShareLine(Guid LineId, decimal Amount, decimal Quantity)
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    [JsonPropertyName("l")] public Guid LineId { get; init; } = LineId;
    [JsonPropertyName("a")] public decimal Amount { get; init; } = Amount;
    [JsonPropertyName("q")] public decimal Quantity { get; init; } = Quantity;

    internal static string Serialize(IReadOnlyList<FiscalShareLine> lines) => JsonSerializer.Serialize(lines, Json);

    public static IReadOnlyList<FiscalShareLine> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<FiscalShareLine>();
        try
        {
            return JsonSerializer.Deserialize<List<FiscalShareLine>>(json, Json) ?? new List<FiscalShareLine>();
        }
        catch (JsonException)
        {
            return Array.Empty<FiscalShareLine>();
        }
    }
}

/// <summary>Ödeme tutarını satırlara ağırlıklarına göre dağıtır.</summary>
internal static class FiscalShareMath
{
    public static List<FiscalShareLine> Allocate(decimal amount, IReadOnlyList<(OrderLine Line, decimal Refunded, decimal Weight)> pool)
    {
        var eligible = pool.Where(p => p.Refunded > 0).ToList();
        if (eligible.Count == 0) return new List<FiscalShareLine>();
        // The refunded amounts are the weights here, not Weight, and parts[i] is read alongside
        // eligible[i].
        var parts = MoneyMath.AllocateByWeights(amount, eligible.Select(p => p.Refunded).ToList());
        var created = new List<FiscalShareLine>(eligible.Count);
        for (var i = 0; i < eligible.Count; i++)
        {
            if (parts[i] == 0m) continue;
            var (line, _, weight) = eligible[i];
            // Quantity 2, part 25 and weight 100 give 0.5. With a weight of zero or less, the
            // share carries the line's full quantity.
            var quantity = weight > 0
                ? Math.Round(line.Quantity * parts[i] / weight, 3, MidpointRounding.AwayFromZero)
                : line.Quantity;
            // A quantity of zero or less is stored as 0.001.
            created.Add(new FiscalShareLine(line.Id, parts[i], quantity <= 0 ? 0.001m : quantity));
        }

        return created;
    }
}
