/*
 * Turns printing settings between the API DTO shape and the printing library's options, and
 * applies them when the server starts. PrintingSettingsMapper trims and rebuilds incoming
 * settings, fills fields the client left null from the saved copy, and validates the result by
 * throwing DomainException with PrintingConfigInvalid. PrintingHostedService loads the saved
 * settings through PrintingSettingsStore with a scoped PosDbContext. If that load fails, it uses
 * the store's configuration settings instead, then hands either set to
 * PrintingHost.ConfigureAsync.
 */
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Routing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Stateless helpers. Validate matches printer names exactly, ignoring only case, so names need the
/// trimming that Normalize applies.
/// </summary>
public static class PrintingSettingsMapper
{
    /// <summary>The integration setting the printing settings are saved under.</summary>
    public const string SettingsKey = Galvotec.Pos.Core.Settings.IntegrationSetting.Printing;
    /// <summary>Source of settings read from the saved record.</summary>
    public const string PersistedSource = "database";
    /// <summary>Source of settings taken from the "Printing" configuration section.</summary>
    public const string FallbackSource = "configuration";

    /// <summary>Printer adlarını və kanal xəritəsini təmizlə, qəbz bölməsini normallaşdır.</summary>
    public static PrintingSettingsDto Normalize(PrintingSettingsDto s) => s with
    {
        Receipt = NormalizeReceipt(s.Receipt ?? new BillReceiptSettingsDto()),
        Printers = s.Printers.Select(p => p with { Name = p.Name.Trim() }).ToList(),
        Routing = s.Routing with
        {
            Stations = new Dictionary<string, string>(s.Routing.Stations, StringComparer.OrdinalIgnoreCase),
            CategoryStations = new Dictionary<string, string>(s.Routing.CategoryStations, StringComparer.OrdinalIgnoreCase),
            ChannelPrinters = s.Routing.ChannelPrinters is null
                ? null
                : s.Routing.ChannelPrinters
                    .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    .ToDictionary(kv => kv.Key.Trim(), kv => kv.Value.Trim(), StringComparer.OrdinalIgnoreCase),
        },
    };

    /// <summary>
    /// Göndərilən parametrlərdə kanal→printer xəritəsi yoxdursa (null), saxlanılan xəritəni qoru —
    /// yalnız hələ mövcud olan printerlərə işarə edən kanalları.
    /// </summary>
    public static PrintingSettingsDto KeepChannelPrinters(
        PrintingSettingsDto incoming, PrintingSettingsDto saved)
    {
        // A null phone-ticket flag takes the saved value.
        incoming = incoming with
        {
            PhoneTicketShowsNumber = incoming.PhoneTicketShowsNumber ?? saved.PhoneTicketShowsNumber,
        };
        // Runs before the early return below, so text-as-image values are merged even when the
        // client sends its own channel map.
        incoming = KeepTextAsImage(incoming, saved);
        // A map that was sent, even an empty one, replaces the saved one as is. When nothing is
        // saved there is nothing to carry over.
        if (incoming.Routing.ChannelPrinters is not null
            || saved.Routing.ChannelPrinters is not { Count: > 0 })
            return incoming;
        // Artıq olmayan printerə işarə edən kanallar atılır.
        HashSet<string> names = incoming.Printers.Select(p => p.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: saved {"Wolt": "Bar", "Bolt": "Old"} with incoming printers ["Bar"] keeps only
        // {"Wolt": "Bar"}. Incoming names are trimmed, while saved values are compared as stored.
        return incoming with
        {
            Routing = incoming.Routing with
            {
                ChannelPrinters = saved.Routing.ChannelPrinters!
                    .Where(kv => names.Contains(kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
            },
        };
    }

    /// <summary>
    /// &quot;Mətni şəkil kimi çap et&quot; sahəsi göndərilməyibsə (null), eyni adlı printer üçün
    /// saxlanılan dəyəri götür.
    /// </summary>
    public static PrintingSettingsDto KeepTextAsImage(
        PrintingSettingsDto incoming, PrintingSettingsDto saved)
    {
        // All is true for an empty list too, so an empty printer list returns unchanged.
        if (incoming.Printers.All(p => p.TextAsImage is not null))
            return incoming;
        // Maps each trimmed saved name, ignoring case, to its first non-null value. Saved printers
        // whose value is null are left out and so give nothing to inherit.
        Dictionary<string, bool?> kept = saved.Printers
            .Where(p => p.TextAsImage is not null)
            .GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().TextAsImage, StringComparer.OrdinalIgnoreCase);
        // A printer not found in the saved set keeps null; ToLibrary later turns that null into
        // false.
        return incoming with
        {
            Printers = incoming.Printers
                .Select(p => p.TextAsImage is null
                    ? p with { TextAsImage = kept.GetValueOrDefault(p.Name.Trim()) }
                    : p)
                .ToList(),
        };
    }

    /// <summary>
    /// A logo counts only when both sizes are positive and the data is non-blank; otherwise all
    /// three logo fields are cleared, not rejected. Example: width 384 with height 0 becomes 0, 0,
    /// null. Blank text fields become null.
    /// </summary>
    public static BillReceiptSettingsDto NormalizeReceipt(BillReceiptSettingsDto r)
    {
        var hasLogo = r.LogoWidth > 0 && r.LogoHeight > 0 && !string.IsNullOrWhiteSpace(r.LogoData);
        return r with
        {
            LogoWidth = hasLogo ? r.LogoWidth : 0,
            LogoHeight = hasLogo ? r.LogoHeight : 0,
            LogoData = hasLogo ? r.LogoData!.Trim() : null,
            ThankYouNote = Trim(r.ThankYouNote),
            WifiName = Trim(r.WifiName),
            WifiPassword = Trim(r.WifiPassword),
            GoogleReviewUrl = Trim(r.GoogleReviewUrl),
            LoyaltyQrUrl = Trim(r.LoyaltyQrUrl),
        };
    }

    /// <summary>Logo ölçüsünü və şəklini, QR üçün URL-ləri yoxla.</summary>
    public static void ValidateReceipt(BillReceiptSettingsDto r)
    {
        if (r.HasLogo)
        {
            // Inclusive ranges are 8–384 for width and 1–240 for height, so a width of 400 or a
            // height of 0 fails.
            if (r.LogoWidth is < 8 or > 384 || r.LogoHeight is < 1 or > 240)
                throw Fail("Logo ölçüsü yanlışdır.");
            // A null result from decoding the base64 data at the given width and height fails
            // validation.
            if (MonoBitmap.TryFromBase64(r.LogoWidth, r.LogoHeight, r.LogoData) is null)
                throw Fail("Logo şəkli oxuna bilmir.");
        }
        foreach (var url in new[] { r.GoogleReviewUrl, r.LoyaltyQrUrl })
        {
            // Null URLs are skipped. Others must parse as absolute URIs with an http or https
            // scheme, so a bare host name without a scheme fails.
            if (url is not null && !(Uri.TryCreate(url, UriKind.Absolute, out var u)
                    && (u.Scheme is "http" or "https")))
                throw Fail($"QR üçün URL dolu deyil: {url}");
        }
    }

    /// <summary>Parametrləri yoxla; uyğunsuzluq olduqda DomainException atılır.</summary>
    public static void Validate(PrintingSettingsDto s)
    {
        // The receipt is checked first, so its errors surface before any printer error.
        ValidateReceipt(s.Receipt);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in s.Printers)
        {
            // "Bar" and "BAR" count as duplicates. This check also runs in preview-only mode.
            if (!names.Add(p.Name))
                throw Fail("Printer (görünən) adı artıq mövcuddur: " + p.Name);
            // Preview-only mode skips the transport and beep checks but still collects names for
            // the routing checks below.
            if (s.PreviewOnly)
                continue;
            // Transports not listed here pass without a field check.
            switch (p.Transport)
            {
                case PrinterTransportKind.WindowsPrinter:
                    if (string.IsNullOrWhiteSpace(p.WindowsPrinterName))
                        throw Fail($"Printer üçün Windows printerin adı daxil edilib: {p.Name}");
                    break;
                case PrinterTransportKind.Tcp:
                    if (string.IsNullOrWhiteSpace(p.Host))
                        throw Fail($"Printer üçün host (IP) daxil edilib: {p.Name}");
                    break;
                case PrinterTransportKind.Serial:
                    if (string.IsNullOrWhiteSpace(p.PortName))
                        throw Fail($"Printer üçün COM port seçilib: {p.Name}");
                    break;
            }
            // A custom beep needs its hex code whatever the transport.
            if (p.BeepStyle == PrinterBeepStyle.Custom && string.IsNullOrWhiteSpace(p.CustomBeepHex))
                throw Fail($"{p.Name}: özəl siqnal üçün ESC/POS kodunu daxil edin.");
        }
        // Only the target printer of each station entry is checked; the station keys themselves
        // are not.
        foreach (var kv in s.Routing.Stations)
        {
            var (letter, printer) = kv;
            if (!names.Contains(printer))
                throw Fail($"İstasiyası üçün «{letter}» printerin adı doğru deyil: {printer}");
        }
        // Null means the role is unset and is allowed.
        foreach (var name in new[] { s.Routing.ReceiptPrinter, s.Routing.DeliveryPrinter, s.Routing.ReportPrinter })
            if (name is not null && !names.Contains(name))
                throw Fail($"Təmin edilir «{name}» printerin adı mövcud deyil.");
        // Kanal override-ı mövcud və məntiqi olmayan printerə işarə etməlidir.
        foreach (var kv in s.Routing.ChannelPrinters ?? new Dictionary<string, string>())
        {
            var (channel, printer) = kv;
            if (!names.Contains(printer))
                throw Fail($"Kanal üçün «{channel}» printerin adı mövcud deyil: {printer}");
            // A channel may point only to a printer whose kind is not Logical.
            if (s.Printers.Any(p => p.Kind == PrinterKind.Logical
                && p.Name.Equals(printer, StringComparison.OrdinalIgnoreCase)))
                throw Fail($"«{printer}» çap yeri mantiqi printer ola bilməz — real printer seçin.");
        }
    }

    /// <summary>
    /// TextAsImage null maps to false and a null channel map to an empty one. Every dictionary is
    /// copied with a case-insensitive comparer, so the library never shares the DTO's collections.
    /// </summary>
    public static PrintingOptions ToLibrary(PrintingSettingsDto s, string queueDirectory) => new()
    {
        Printers = s.Printers.Select(p => new PrinterDefinition
        {
            Name = p.Name,
            Transport = p.Transport,
            WindowsPrinterName = p.WindowsPrinterName,
            Host = p.Host,
            Port = p.Port,
            PortName = p.PortName,
            BaudRate = p.BaudRate,
            Profile = new()
            {
                PaperWidth = p.PaperWidth,
                CharsPerLine = p.CharsPerLine,
                CodePage = p.CodePage,
                CodePageCommandNumber = p.CodePageCommandNumber is null ? null : (byte)p.CodePageCommandNumber,
                CutMode = p.CutMode,
                BeepStyle = p.BeepStyle,
                CustomBeepHex = p.CustomBeepHex,
                SupportsRaster = p.SupportsImages,
                TextAsImage = p.TextAsImage ?? false,
            },
        }).ToList(),
        Routing = new PrinterRoutingOptions
        {
            Stations = new Dictionary<string, string>(s.Routing.Stations, StringComparer.OrdinalIgnoreCase),
            CategoryStations = new Dictionary<string, string>(s.Routing.CategoryStations, StringComparer.OrdinalIgnoreCase),
            DefaultStation = s.Routing.DefaultStation,
            ReceiptPrinter = s.Routing.ReceiptPrinter,
            DeliveryPrinter = s.Routing.DeliveryPrinter,
            ReportPrinter = s.Routing.ReportPrinter,
            ChannelPrinters = new Dictionary<string, string>(s.Routing.ChannelPrinters ?? new(), StringComparer.OrdinalIgnoreCase),
        },
        Queue = new PrintQueueOptions { Directory = queueDirectory, MaxAttempts = 0, RetryMaxDelayMs = 30_000 },
    };

    /// <summary>
    /// Receipt and the phone-ticket flag are not mapped here, so they keep the DTO's defaults.
    /// </summary>
    public static PrintingSettingsDto FromLibrary(PrintingOptions o) => new()
    {
        Printers = o.Printers.Select(p => new PrinterDefinitionDto
        {
            Name = p.Name,
            Transport = p.Transport,
            WindowsPrinterName = p.WindowsPrinterName,
            Host = p.Host,
            Port = p.Port,
            PortName = p.PortName,
            BaudRate = p.BaudRate,
            PaperWidth = p.Profile.PaperWidth,
            CharsPerLine = p.Profile.CharsPerLine,
            CodePage = p.Profile.CodePage,
            CodePageCommandNumber = p.Profile.CodePageCommandNumber,
            CutMode = p.Profile.CutMode,
            BeepStyle = p.Profile.BeepStyle,
            CustomBeepHex = p.Profile.CustomBeepHex,
            SupportsImages = p.Profile.SupportsRaster,
            TextAsImage = p.Profile.TextAsImage,
        }).ToList(),
        Routing = new PrinterRoutingDto
        {
            Stations = new Dictionary<string, string>(o.Routing.Stations, StringComparer.OrdinalIgnoreCase),
            CategoryStations = new Dictionary<string, string>(o.Routing.CategoryStations, StringComparer.OrdinalIgnoreCase),
            DefaultStation = o.Routing.DefaultStation,
            ReceiptPrinter = o.Routing.ReceiptPrinter,
            DeliveryPrinter = o.Routing.DeliveryPrinter,
            ReportPrinter = o.Routing.ReportPrinter,
            ChannelPrinters = new Dictionary<string, string>(o.Routing.ChannelPrinters, StringComparer.OrdinalIgnoreCase),
        },
    };

    /// <summary>
    /// Positional construction, so the argument order must match PrintJobDto's parameter order.
    /// </summary>
    public static PrintJobDto ToDto(PrintJob j) => new(
        j.Id, j.Sequence, j.PrinterName, j.Description, j.Status, j.Attempts,
        j.CreatedAt, j.NextAttemptAt, j.PrintedAt, j.LastError);

    /// <summary>
    /// Whitespace-only and null both become null; anything else is trimmed.
    /// </summary>
    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Every validation failure shares the PrintingConfigInvalid code and differs only in its
    /// message.
    /// </summary>
    private static DomainException Fail(string? m) => new(ErrorCodes.PrintingConfigInvalid, m!);
}

/// <summary>
/// Başlanğıcda saxlanılan printer parametrlərini yükləyib çap hostunu konfiqurasiya edir;
/// verilənlər bazasından oxumaq alınmasa, parametrlər konfiqurasiyadan götürülür.
/// </summary>
public sealed class PrintingHostedService : IHostedService
{
    private readonly PrintingHost _host;
    private readonly PrintingSettingsStore _store;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<PrintingHostedService> _logger;

    public PrintingHostedService(PrintingHost host, PrintingSettingsStore store,
        IServiceScopeFactory scopes, ILogger<PrintingHostedService> logger)
    {
        _host = host; _store = store; _scopes = scopes; _logger = logger;
    }

    /// <summary>
    /// Settings come from the database when possible, otherwise from configuration. Either way the
    /// host is configured exactly once per start.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        PrintingSettingsDto settings;
        try
        {
            // The scope supplies the PosDbContext and is disposed when the try block ends, after
            // loading.
            using var scope = _scopes.CreateScope();
            settings = await _store.LoadAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception is caught here, cancellation included, and only its type name is
            // logged.
            _logger.LogWarning("Printer təyinatı yadda saxlanılmadı, ARCHIVAN ilə konfiqurasiya edilir: {Error}", ex.GetType().Name);
            settings = _store.FromConfiguration();
        }
        // Outside the try, so a failure while configuring the host propagates out of StartAsync.
        await _host.ConfigureAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Nothing to release; stopping does no work.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
