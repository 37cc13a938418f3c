/*
 * Keeps caller-ID settings as a single JSON value under one key in the integration settings table,
 * and reads back default settings whenever that row is missing, blank, JSON null or unparseable.
 * Validate checks the settings in a fixed order and returns the first failing rule's message, or
 * null when all pass. Normalize trims strings, turns blank ones into null and removes duplicate
 * districts. SaveAsync serializes whatever it is given, so validation and normalization must
 * happen before it is called. LineName maps a 1-based line number to its configured name, falling
 * back to "Hat N".
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Arayan numara ayarları: entegrasyon ayar tablosunda tek bir anahtar altında JSON olarak
/// saklanır; okunamayan ya da boş kayıt varsayılan ayarlara döner.
/// </summary>
public static class CallerIdSettingsStore
{
    public const string SettingKey = "callerid.settings";
    public const int MaxLines = 8;

    internal static readonly System.Globalization.CultureInfo TrCulture =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static async Task<CallerIdSettingsDto> GetAsync(PosDbContext db, CancellationToken ct)
    {
        // The read uses no tracking and fetches only the JSON column, because nothing is written
        // back on this path.
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == SettingKey).Select(x => x.ValueJson)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(json))
            return new CallerIdSettingsDto();
        try
        {
            // Deserializing the literal "null" yields null, which also falls back to the defaults.
            return JsonSerializer.Deserialize<CallerIdSettingsDto>(json, PosJson.Options)
                   ?? new CallerIdSettingsDto();
        }
        catch (JsonException)
        {
            return new CallerIdSettingsDto();
        }
    }

    /// <summary>Kaydedilmeden önce ayar ekran kuralı (null = geçerli).</summary>
    public static string? Validate(CallerIdSettingsDto s)
    {
        // Rules run in order and the first failure wins, so at most one message is reported per
        // call.
        if (s.RetentionDays is < 1 or > 365)
            return $"Arama kaydı saklama 1-365 gün aralığında olmalı.";
        if (s.MissedAfterSeconds is < 10 or > 600)
            return "Cevapsız sayma penceresi 10-600 sn aralığında olmalı.";
        if (!Enum.IsDefined(s.Source))
            return "Bilinmeyen donanım kaynağı.";
        if (s.LineNames.Count > MaxLines)
            return $"En fazla {MaxLines} hat adı tanımlanır.";
        // A null name passes here because its null length never compares greater than 40.
        if (s.LineNames.Any(n => n?.Length > 40))
            return "Hat adı en fazla 40 karakter.";
        if (s.ServedDistricts.Count > 200 || s.ServedDistricts.Any(d => d?.Length > 60))
            return "Hizmet mahalleleri en fazla 200 tane, 60 karakter.";
        // The serial port is required only when the feature is enabled, but the baud range below
        // is checked for a serial source even while disabled.
        if (s.Enabled && s.Source == CallerIdSourceKind.SerialLine && string.IsNullOrWhiteSpace(s.SerialPort))
            return "Seri port seçilmemiş.";
        if (s.Source == CallerIdSourceKind.SerialLine && s.BaudRate is < 300 or > 115_200)
            return "Baud hızı 300-115200 aralığında olmalı.";
        if (s.Source == CallerIdSourceKind.UdpBroadcast && s.UdpPort is < 1 or > 65535)
            return "UDP portu 1-65535 aralığında olmalı.";
        if (s.SerialPort?.Length > 20)
            return "Port adı en fazla 20 karakter.";
        if (s.LinePattern?.Length > 300 || s.IgnorePattern?.Length > 300)
            return "Çerçeve örüntüsü en fazla 300 karakter.";
        // The line pattern is checked with true and the ignore pattern with false; the ignore
        // check runs only if the line pattern returns null.
        return Delivery.Pos.CallerIdLineParser.Validate(s.LinePattern, true)
               ?? Delivery.Pos.CallerIdLineParser.Validate(s.IgnorePattern, false);
    }

    /// <summary>Yükleme/kaydetme öncesi dizgi normalizasyonu (boşlar null'a, hat adı/mahalle
    /// trim'li + Türkçe mahalle yinelenen temizliği).</summary>
    public static CallerIdSettingsDto Normalize(CallerIdSettingsDto s)
        => s with
        {
            LineNames = s.LineNames.Select(n => n?.Trim() ?? string.Empty).ToList(),
            ServedDistricts = s.ServedDistricts.Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim())
                .Distinct(StringComparer.Create(TrCulture, true)).ToList(),
            SerialPort = string.IsNullOrWhiteSpace(s.SerialPort) ? null : s.SerialPort.Trim(),
            LinePattern = string.IsNullOrWhiteSpace(s.LinePattern) ? null : s.LinePattern,
            IgnorePattern = string.IsNullOrWhiteSpace(s.IgnorePattern) ? null : s.IgnorePattern,
        };

    public static async Task SaveAsync(
        PosDbContext db, CallerIdSettingsDto settings, DateTimeOffset now, string? by, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(settings, PosJson.Options);
        // This query is tracked, so row.Set marks the existing row as changed and SaveChangesAsync
        // writes it as an update rather than an insert.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        else
            row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>1-8 hat numarasına tanımlı ad; yoksa "Hat N".</summary>
    public static string LineName(CallerIdSettingsDto s, int line)
        => line >= 1 && line <= s.LineNames.Count && !string.IsNullOrWhiteSpace(s.LineNames[line - 1])
            ? s.LineNames[line - 1]
            : $"Hat {line}";
}
