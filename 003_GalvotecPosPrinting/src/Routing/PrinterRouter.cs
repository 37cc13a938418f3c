namespace Galvotec.Pos.Printing.Routing;

/// <summary>
/// Decides where a printable unit goes:
///   category  →  station  →  printer (OS name)
///   channel   →  printer (delivery fiş/invoice/waybill)
/// </summary>
public sealed class PrinterRouter
{
    /// <summary>
    /// Held whole for the scalar settings (default station, receipt, delivery, report printers),
    /// which are read on each call.
    /// </summary>
    private PrinterRoutingOptions _options;
    private readonly Dictionary<string, string> _stations;
    private readonly Dictionary<string, string> _categories;
    private readonly Dictionary<string, string> _channelPrinters;

    public PrinterRouter(PrinterRoutingOptions options)
    {
        _options = options;
        // The lookup tables are copied with case-insensitive keys, so "Grill" and "grill" route
        // alike; later changes to the options' dictionaries are not seen here.
        _stations = new(options.Stations, StringComparer.OrdinalIgnoreCase);
        _categories = new(options.CategoryStations, StringComparer.OrdinalIgnoreCase);
        _channelPrinters = new(options.ChannelPrinters, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Categories without an explicit mapping go to
    /// <see cref="PrinterRoutingOptions.DefaultStation"/>.</summary>
    public string ResolveStation(string? category) =>
        category is not null && _categories.TryGetValue(category, out var station)
            ? station
            : _options.DefaultStation;

    /// <summary>
    /// Resolves a station to a printer (OS printer name). Returns <c>null</c>
    /// for a station with no mapping at all.
    /// </summary>
    public string? ResolvePrinterForStation(string station) =>
        _stations.TryGetValue(station, out var printer) ? printer : null;

    /// <summary>Resolves a category to its station's printer, or <c>null</c>
    /// when that station has no mapping.</summary>
    public string? ResolvePrinterForCategory(string category)
    {
        // Unmapped or null categories fall back to the default station first, so a null result
        // here means only that the station itself has no printer.
        var station = ResolveStation(category);
        return ResolvePrinterForStation(station);
    }

    public string ReceiptPrinter => _options.ReceiptPrinter;
    /// <summary>
    /// With no delivery printer configured, delivery output goes to the receipt printer.
    /// </summary>
    public string? DeliveryPrinter => _options.DeliveryPrinter ?? _options.ReceiptPrinter;

    /// <summary>A channel's dedicated printer, falling back to
    /// <see cref="DeliveryPrinter"/> for any unmapped channel.</summary>
    public string? ResolveDeliveryPrinter(string? channelKey) =>
        channelKey is not null && _channelPrinters.TryGetValue(channelKey, out var p)
            ? p
            : DeliveryPrinter;

    /// <summary>
    /// Reports share the receipt printer unless a report printer is set.
    /// </summary>
    public string? ReportPrinter => _options.ReportPrinter ?? _options.ReceiptPrinter;

    /// <summary>Split a mixed batch into per-station groups. Stations without
    /// a printer fall back to the receipt printer.</summary>
    public IReadOnlyList<RoutedGroup<T>> Split<T>(
        IEnumerable<T> items, Func<T, string?> categorySelector) =>
        items
            .GroupBy(i => ResolveStation(categorySelector(i)), StringComparer.OrdinalIgnoreCase)
            .Select(g => new RoutedGroup<T>(
                Station: g.Key,
                PrinterName: ResolvePrinterForStation(g.Key) ?? ReceiptPrinter,
                Items: g.ToList()))
            .ToList();
}
