using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Printing.Routing;

/// <summary>
/// Yazıcı yönlendirme yapılandırması.
/// </summary>
public sealed class PrinterRoutingOptions
{
    /// <summary>Varsayılan fiş / hesap yazıcısı (örn. "EPSON TM-T20II").</summary>
    public string? ReceiptPrinter { get; set; }

    /// <summary>Paket servis yazıcısı (örn. "Star TSP143IIIU Sol Ust").</summary>
    public string? DeliveryPrinter { get; set; }

    /// <summary>Rapor / Z-report yazıcısı (örn. "EPSON TM-T20II").</summary>
    public string? ReportPrinter { get; set; }

    /// <summary>
    /// İstasyon → fiziksel yazıcı eşlemesi.
    /// Örn. "Mutfak": "Star TMP20 #1".
    /// </summary>
    public Dictionary<string, string> Stations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kategori adı → istasyon eşlemesi.
    /// Örn. "Sıcak Hamburgerler": "Mutfak", "Burger Özel": "Mutfak", "KEBAPLAR": "Mutfak".
    /// </summary>
    public Dictionary<string, string> CategoryStations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hiçbiri eşleşmezse kullanılacak istasyon.</summary>
    public string? DefaultStation { get; set; } = "Mutfak";

    /// <summary>
    /// Satış kanalı → tek fiziksel yazıcı.
    /// Örn. "pos": "Star TMP20 #1", "api": "Star TMP20 #1", "apiexpress": "Star TMP20 #1 BEYAZ".
    /// </summary>
    public Dictionary<string, string> ChannelPrinters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
