using Galvotec.Pos.Licensing.Crypto;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// İmzalı lisans dokümanının içinde taşınan hak vektörü. Bütün haklar sayısaldır;
/// tek boole hak <see cref="RecipeCost"/>'tur.
/// </summary>
public sealed record PackageRights
{
    /// <summary>
    /// Nesil 4 = Karar-209 Standart aile.
    /// </summary>
    public static PackageRights Karar209Standard { get; } = new()
    {
        Generation = PackageRightsCodec.Karar209Generation,
        Desktops = 1,
        KitchenDisplays = 1,
        WaiterTerminals = 1,
        RecipeCost = true,
        OwnerApps = 1,
        Printers = 1,
        FiscalDevices = 1,
        DeliveryChannels = 1
    };

    /// <summary>
    /// Nesil 5 = Karar-222 tek-paket karma sınır.
    /// </summary>
    public static PackageRights Karar222Standard { get; } = new()
    {
        Generation = PackageRightsCodec.Karar222Generation,
        Desktops = 1,
        KitchenDisplays = 1,
        WaiterTerminals = 0,
        RecipeCost = true,
        OwnerApps = 0,
        Printers = 1,
        FiscalDevices = 1,
        DeliveryChannels = 1
    };

    /// <summary>
    /// Upper bound for DeliveryChannels; nothing in this record enforces it, so callers must check
    /// it themselves.
    /// </summary>
    public const int MaxDeliveryChannels = 6;

    /// <summary>
    /// Required so every parsed or built vector states its generation (3, 4 or 5 per the codec
    /// constants); the other rights default to zero or false.
    /// </summary>
    public required int Generation { get; init; }
    public int Desktops { get; init; }
    public int KitchenDisplays { get; init; }
    public int WaiterTerminals { get; init; }
    public bool RecipeCost { get; init; }

    /// <summary>
    /// Karar-222'den doğan yapısal alanlar — JSON'a yalnız varsayılandan farklıysa
    /// yazılır.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int OwnerApps { get; init; }

    /// <summary>
    /// Omitted from JSON when zero, so a vector without Karar-222 rights serializes the same as
    /// before these fields existed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Printers { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FiscalDevices { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DeliveryChannels { get; init; }

    /// <summary>
    /// Has no default, so it stays null unless set or present in the parsed JSON.
    /// </summary>
    public IReadOnlyDictionary<string, int> Carried { get; init; }
}

/// <summary>
/// <see cref="PackageRights"/> kodek'i — kanonik JSON'a yazar ve ondan okur.
/// </summary>
public static class PackageRightsCodec
{
    /// <summary>Karar-194 nesli.</summary>
    public const int Karar194Generation = 3;
    /// <summary>Karar-209 Standart aile nesli.</summary>
    public const int Karar209Generation = 4;
    /// <summary>Karar-222 tek-paket karma sınır nesli.</summary>
    public const int Karar222Generation = 5;

    /// <summary>
    /// <paramref name="rights"/> kanonik JSON metnine yazılır (null yalnız null'a eşlenir).
    /// </summary>
    public static string? Serialize(PackageRights? rights) =>
        rights is null
            ? null
            : Encoding.UTF8.GetString(CanonicalJson.Serialize(rights));

    /// <summary>
    /// Kanonik JSON'u çözümler; boş ya da bozuk JSON null döner.
    /// </summary>
    public static PackageRights? Parse(string? json)
    {
        // Empty, null and whitespace-only input all map to null without reaching the deserializer.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only JsonException is caught; any other exception from the deserializer still
        // propagates.
        try
        {
            // A JSON object lacking Generation fails the required-member check with a
            // JsonException and so yields null here too.
            return CanonicalJson.Deserialize<PackageRights>(Encoding.UTF8.GetBytes(json));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
