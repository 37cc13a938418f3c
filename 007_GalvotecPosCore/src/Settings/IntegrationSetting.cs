/*
 * Stores one named integration setting as a raw JSON string, with who changed it and when. The
 * constructor checks the key and then reuses Set, so creation and later updates apply the same
 * value checks.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Settings;

// Entegrasyon ayarları — anahtar/değer (JSON blob) depo; kod tarafı JSON'ı anlamlandırır, Core şemasız.
// Anahtarlar koddan sabitler.
public sealed class IntegrationSetting
{
    public const string Printing = "printing";
    public const string DeliveryAutoAccept = "delivery.auto-accept";
    public const string DeliveryCouriers = "delivery.couriers";

    private IntegrationSetting() { Key = string.Empty; ValueJson = "{}"; }

    public IntegrationSetting(string key, string valueJson, DateTimeOffset now, string updatedBy)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 80) throw new DomainException("validation_failed");
        Key = key;
        Set(valueJson, now, updatedBy);
    }

    public string Key { get; private set; }
    public string ValueJson { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public string UpdatedBy { get; private set; }

    public void Set(string valueJson, DateTimeOffset now, string updatedBy)
    {
        // Only emptiness and length, up to 64,000 characters, are checked here; the JSON itself is
        // not parsed.
        if (string.IsNullOrWhiteSpace(valueJson) || valueJson.Length > 64_000) throw new DomainException("validation_failed");
        ValueJson = valueJson;
        UpdatedAt = now;
        // A 75-character name is cut to its first 60 characters; a null name is stored as null.
        UpdatedBy = updatedBy is { Length: > 60 } u ? u[..60] : updatedBy;
    }
}
