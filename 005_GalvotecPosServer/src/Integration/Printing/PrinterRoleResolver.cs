using Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Bir yazıcının yönlendirme ayarlarında hangi rolleri üstlendiğini hesaplar.
/// Adlar büyük/küçük harf duyarsız karşılaştırılır. Adisyon yazıcısı, istasyonlarda tanımlı olmayan bir
/// kategori ya da varsayılan istasyonu karşılıyorsa mutfak rolünü de alır.
/// </summary>
public static class PrinterRoleResolver
{
    /// <summary>
    /// Roles come back in a fixed order (kitchen, receipt, packaging, report, display), and a
    /// printer that matches nothing gets an empty list.
    /// </summary>
    public static IReadOnlyList<string> For(PrintingSettingsDto settings, string printerName)
    {
        var routing = settings.Routing;
        var roles = new List<string>(3);

        var receiptPrinterMatches = Matches(routing.ReceiptPrinter);
        var anyStationNamed = routing.Stations.Values.Any(Matches);
        var stations = new Dictionary<string, string>(routing.Stations, StringComparer.OrdinalIgnoreCase);
        // A category or the default station naming a station missing from the station table has no
        // printer of its own, so those tickets reach the receipt printer, which then also serves
        // the kitchen. Blank station names are ignored.
        var receiptPathHasUnnamedStation = receiptPrinterMatches
            && routing.CategoryStations.Values.Append(routing.DefaultStation).Any(station =>
                !string.IsNullOrWhiteSpace(station) && !stations.ContainsKey(station));

        if (anyStationNamed || receiptPathHasUnnamedStation)
            roles.Add(PrinterSetupRoleKeys.Kitchen);
        if (receiptPrinterMatches)
            roles.Add(PrinterSetupRoleKeys.Receipt);

        // Paket siparişi fişi: paketleme yazıcısı, o yoksa adisyon yazıcısı; ya da bir kanal yazıcısı.
        var packagingPath = routing.DeliveryPrinter ?? routing.ReceiptPrinter;
        // The channel-printer map may be null; the "== true" comparison treats null as no match.
        if (Matches(packagingPath)
            || routing.ChannelPrinters?.Values.Any(Matches) == true)
            roles.Add(PrinterSetupRoleKeys.Packaging);

        // Gün sonu raporu: özel yazıcı yoksa adisyon yazıcısına düşer.
        if (Matches(routing.ReportPrinter ?? routing.ReceiptPrinter))
            roles.Add(PrinterSetupRoleKeys.Report);

        // The display role depends only on the printer's kind, not on the routing table.
        if (settings.Printers.Any(p => p.Kind == PrinterKind.CustomerDisplay && Matches(p.Name)))
            roles.Add(PrinterSetupRoleKeys.Display);

        return roles;

        // A null name never matches, so unset routing slots never assign a role.
        bool Matches(string? name) => name is not null && name.Equals(printerName, StringComparison.OrdinalIgnoreCase);
    }
}
