using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Kampanya kuralının (<see cref="Promotion.DefinitionJson"/>) ve siparişe uygulanan kampanya
/// defterinin JSON biçimi; enum'lar adla yazılır.
/// </summary>
public static class PromotionJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string WriteRule(PromotionRule rule) => JsonSerializer.Serialize(rule, Options);

    /// <summary>Blank text reads as a new rule with every default.</summary>
    public static PromotionRule ReadRule(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? new PromotionRule()
            : JsonSerializer.Deserialize<PromotionRule>(json, Options) ?? new PromotionRule();

    public static string WriteApplied(IReadOnlyList<AppliedPromotion> applied) => JsonSerializer.Serialize(applied, Options);

    /// <summary>
    /// The applied ledger is display data: blank or unreadable text gives an empty list.
    /// </summary>
    public static IReadOnlyList<AppliedPromotion> ReadApplied(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AppliedPromotion>();
        try
        {
            return JsonSerializer.Deserialize<List<AppliedPromotion>>(json, Options) ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<AppliedPromotion>();
        }
    }
}
