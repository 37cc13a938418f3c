/*
 * Keeps the cup-label settings as one JSON row in the integration settings table, cached in memory
 * after the first read or a successful save. Saving runs Normalize and then Validate before
 * writing, and values read from JSON pass through Normalize too. The static checks compare the
 * label settings with the printer list and routing: a serial printer must be fast enough for the
 * estimated label size, and a printer treated as a label printer must not also be a routing
 * target. ValidatePrinting runs those same checks from the printing-settings side, and
 * ApplyLabelKinds marks such printers with the Label kind.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Labels;
using Galvotec.Pos.Printing.Transport;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Printing;

// İÇECEK ETİKETİ AYARLARI: SQL'deki integration_settings'te "printing.cup-label"
// anahtarıyla JSON saklanır. Okuma önbellekten; ilk okumada kayıt yoksa ya da
// JSON bozuksa varsayılan ayarlar döner.
public sealed class CupLabelSettingsStore
{
    public const string Key = "printing.cup-label";

    // Seri port için olası baud hızları, küçükten büyüğe; yetersiz hızda
    // yeterli olan ilk değer önerilir.
    public static readonly int[] SerialBauds = [9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600];

    /// <summary>
    /// Volatile so a value set by a save or load on one thread is seen by readers on other threads;
    /// null means nothing has been loaded yet.
    /// </summary>
    private volatile CupLabelSettingsDto? _cached;

    /// <summary>
    /// Null until GetAsync or SaveAsync has run once, so callers must load first.
    /// </summary>
    public CupLabelSettingsDto Cached => _cached!;

    public async Task<CupLabelSettingsDto> GetAsync(PosDbContext db, CancellationToken ct)
    {
        // Once the cache is filled, it is returned without touching the database, so changes
        // written to the row by other means are not seen by this instance.
        if (_cached is { } c) return c;
        var setting = await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == Key, ct);
        CupLabelSettingsDto parsed;
        if (setting is null)
            parsed = new CupLabelSettingsDto();
        else
        {
            try
            {
                // A JSON literal null deserializes to null and falls back to defaults; only
                // JsonException is caught, so other failures propagate.
                parsed = Normalize(JsonSerializer.Deserialize<CupLabelSettingsDto>(setting.ValueJson, PosJson.Options) ?? new CupLabelSettingsDto());
            }
            catch (JsonException)
            {
                parsed = new CupLabelSettingsDto();
            }
        }
        _cached = parsed;
        return parsed;
    }

    public async Task<CupLabelSettingsDto> SaveAsync(PosDbContext db, CupLabelSettingsDto settings,
        PrintingSettingsDto printing, DateTimeOffset now, string user, CancellationToken ct)
    {
        // Normalizing first means validation sees the trimmed printer name and the snapped Dpi.
        var normalized = Normalize(settings);
        Validate(normalized, printing.Printers, printing.Routing);
        var json = JsonSerializer.Serialize(normalized, PosJson.Options);
        var setting = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == Key, ct);
        // Inserts when the row is missing, otherwise updates it through Set; this lookup is
        // tracked, unlike the no-tracking read in GetAsync.
        if (setting is null) db.IntegrationSettings.Add(new IntegrationSetting(Key, json, now, user));
        else setting.Set(json, now, user);
        await db.SaveChangesAsync(ct);
        // The cache is replaced only after SaveChangesAsync succeeds, so a failed validation or
        // database write leaves the previous settings in effect.
        _cached = normalized;
        return normalized;
    }
    
    public static CupLabelSettingsDto Normalize(CupLabelSettingsDto s)
    {
        // Without an own logo the dimensions are zeroed and the data is dropped, so stale logo
        // bytes are not kept.
        var own = s.HasOwnLogo;
        return s with
        {
            PrinterName = string.IsNullOrWhiteSpace(s.PrinterName) ? null : s.PrinterName.Trim(),
            FooterNote = string.IsNullOrWhiteSpace(s.FooterNote) ? null : s.FooterNote.Trim(),
            Dpi = s.Dpi >= 250 ? 300 : 203,
            LogoWidth = own ? s.LogoWidth : 0,
            LogoHeight = own ? s.LogoHeight : 0,
            LogoData = own ? s.LogoData.Trim() : null,
            CategoryIds = (s.CategoryIds ?? []).Distinct().ToList(),
            ProductOnIds = (s.ProductOnIds ?? []).Distinct().ToList(),
            ProductOffIds = (s.ProductOffIds ?? []).Distinct().Where(id => s.ProductOnIds?.Contains(id) != true).ToList(),
        };
    }

    public static void Validate(CupLabelSettingsDto s, IReadOnlyCollection<PrinterDefinitionDto> printers,
        PrinterRoutingDto? routing = null)
    {
        // The printer is looked up only when the label is enabled, so a disabled label skips both
        // the missing-printer check and the serial-speed check.
        var printer = s.Enabled
            ? printers.FirstOrDefault(p => p.Name.Equals(s.PrinterName, StringComparison.OrdinalIgnoreCase))
            : null;
        if (s.Enabled && printer is null)
            Throw($"{s.PrinterName} adlı yazıcı sistemde bulunamadı — önce Ayarlar'dan ekleyin");
        // Checks run in this order, and the first one that fails throws a DomainException.
        if (s.WidthMm is < 20 or > 110 || s.HeightMm is < 15 or > 100)
            Throw("Kâğıt ebatları sınır dışı (genişlik 20–110 mm, yükseklik 15–100 mm)");
        if (s.HasOwnLogo && MonoBitmap.TryFromBase64(s.LogoWidth, s.LogoHeight, s.LogoData) is null)
            Throw("Etiket logosu okunamadı");
        if (printer is not null) { var speedError = SerialSpeedProblem(s, printer); if (speedError is not null) Throw(speedError); }
        if (routing is not null) {
            var err = LabelPrinterAsTarget(printers, routing, s);
            if (err is not null) Throw(err);
        }
    }

    // Etiket yazıcısı olarak işaretlenen yazıcı yönlendirmede başka bir role
    // (istasyon, fiş, paket, rapor, kanal) atanmışsa hata metni döner.
    public static string? LabelPrinterAsTarget(IReadOnlyCollection<PrinterDefinitionDto> printers,
        PrinterRoutingDto routing, CupLabelSettingsDto label)
    {
        // Plain ESC/POS labels impose no routing restriction when no printer has the Label kind.
        if (label.Language == CupLabelLanguage.EscPos && !printers.Any(p => p.Kind == PrinterKind.Label)) return null;
        // For ESC/POS, the selected label printer is excluded by name, so a receipt printer that
        // also prints ESC/POS labels may stay in routing; only Label-kind printers are then
        // blocked.
        var labelPrinters = printers.Where(p => IsLabelPrinter(p, label)
            && (label.Language != CupLabelLanguage.EscPos || !p.Name.Equals(label.PrinterName, StringComparison.OrdinalIgnoreCase)))
            .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (labelPrinters.Count == 0) return null;
        // Station printers, then the receipt, delivery and report printers, then each channel
        // printer are checked in that order, and the first label printer found in a role is
        // reported.
        foreach (var (printer, role) in routing.Stations.Select(kv => (kv.Value, $"Hesap — {kv.Key}"))
            .Append<(string? printer, string role)>((routing.ReceiptPrinter, "Fiş yolu"))
            .Append((routing.DeliveryPrinter, "Paket Teslim"))
            .Append((routing.ReportPrinter, "Rapor"))
            .Concat((routing.ChannelPrinters ?? []).Select(kv => (kv.Value, $"Kanal ({kv.Key})"))))
            if (printer is not null && labelPrinters.Contains(printer))
                return $"{printer} şu an {role} rolünde; önce Yönlendirme kutucuklarından kaldırın";
        return null;
    }

    public static void ValidatePrinting(PrintingSettingsDto printing, CupLabelSettingsDto label)
    {
        if (label.Enabled) {
            var printer = printing.Printers.FirstOrDefault(p => p.Name.Equals(label.PrinterName, StringComparison.OrdinalIgnoreCase));
            // A printer missing from the list is not an error here, unlike in Validate.
            var serialProblem = printer is not null ? SerialSpeedProblem(label, printer) : null;
            if (serialProblem is not null) throw new DomainException("Yazıcı ayarları başka yerden değişmiş", $"{printer!.Name} — {serialProblem}");
        }
        var routingProblem = LabelPrinterAsTarget(printing.Printers, printing.Routing, label);
        if (routingProblem is not null) throw new DomainException("Yazıcı ayarları başka yerden değişmiş", routingProblem);
    }
    
    public static bool IsLabelPrinter(PrinterDefinitionDto p, CupLabelSettingsDto label)
        => p.Kind == PrinterKind.Label || (label.Enabled && label.Language != CupLabelLanguage.EscPos
            && p.Name.Equals(label.PrinterName, StringComparison.OrdinalIgnoreCase));
    
    public static PrintingSettingsDto ApplyLabelKinds(PrintingSettingsDto s, CupLabelSettingsDto label)
    {
        // Returns the same instance when no printer needs reclassifying; otherwise every printer
        // that IsLabelPrinter accepts gets its Kind set to Label.
        if (!s.Printers.Any(p => p.Kind != PrinterKind.Label && IsLabelPrinter(p, label))) return s;
        return s with { Printers = s.Printers.Select(p =>
            p.Kind == PrinterKind.Label || !IsLabelPrinter(p, label) ? p : p with { Kind = PrinterKind.Label }).ToList() };
    }

    // Seri portta seçili baud, etiketin tahmini byte sayısını yazma zaman
    // aşımının yarısı içinde gönderemiyorsa hata metni döner.
    public static string? SerialSpeedProblem(CupLabelSettingsDto s, PrinterDefinitionDto printer)
    {
        if (printer.Transport != PrinterTransportKind.Serial) return null;
        // Size comes from EffectiveMedia, so ESC/POS labels are estimated at the clipped width and
        // 203 dpi.
        var (width, dpi) = EffectiveMedia(s, printer);
        var layout = new CupLabelLayout { WidthMm = width, HeightMm = s.HeightMm, Dpi = dpi };
        var bytes = LabelEncoder.EstimateBytes(s.Language, layout.WidthDots, layout.HeightDots);
        var limitSeconds = new PrinterTransportOptions().WriteTimeoutMs / 1000.0 / 2;
        // Ten bits per byte are counted on the wire, and the pattern always matches. For example,
        // 40000 bytes take about 4.2 s at 9600 baud and about 2.1 s at 19200; with a 3 s limit,
        // the check fails at 9600 and suggests 19200.
        if (printer.BaudRate is var baud && bytes * 10.0 / baud <= limitSeconds) return null;
        // SerialBauds is ascending, so the first rate that fits is the lowest; FirstOrDefault
        // yields 0 when none fits.
        var suggested = SerialBauds.FirstOrDefault(b => bytes * 10.0 / b <= limitSeconds);
        return suggested > 0
            ? $"Seri port hızı bu etikete yetersiz — en az {suggested} baud seçin"
            : "Bu etiket için hiçbir seri port hızı (9600–921600) yetmiyor — logoyu kaldırın veya etiketi küçültün";
    }
    
    /// <summary>
    /// ESC/POS output is capped at 48 mm on 58 mm paper and at 72 mm otherwise, and always uses 203
    /// dpi; for example, an 80 mm label on 58 mm paper is treated as 48 mm wide.
    /// </summary>
    public static (double WidthMm, int Dpi) EffectiveMedia(CupLabelSettingsDto s, PrinterDefinitionDto printer)
        => s.Language != CupLabelLanguage.EscPos ? (s.WidthMm, s.Dpi)
            : (Math.Min(s.WidthMm, printer.PaperWidth == PrinterPaperWidth.Mm58 ? 48 : 72)
                , 203);

    /// <summary>
    /// Every validation failure in this class is thrown with the same title, with the specific
    /// message as the detail.
    /// </summary>
    internal static void Throw(string message)
        => throw new DomainException("Yazıcı ayarları başka yerden değişmiş", message);
}
