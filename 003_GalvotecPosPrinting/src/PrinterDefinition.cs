using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Pos.Printing;

/// <summary>Tek bir yazıcının tanımı (transport + profil + zaman aşımı).</summary>
public sealed class PrinterDefinition
{
  /// <summary>POS termal printer adı — profil ve yönlendirme anahtarı.</summary>
  public string Name { get; set; } = string.Empty;
  /// <summary>Windows spooler yazıcı adı — yalnız <see cref="PrinterTransportKind.WindowsPrinter"/> için.</summary>
  public string? WindowsPrinterName { get; set; }
  /// <summary>
  /// Only the fields for the selected transport are read by the factory: Host for Tcp, PortName and
  /// BaudRate for Serial, WindowsPrinterName for WindowsPrinter; a missing one throws when the
  /// transport is first created.
  /// </summary>
  public PrinterTransportKind Transport { get; set; } = PrinterTransportKind.Tcp;
  public string? Host { get; set; }
  public int Port { get; set; } = 9100;
  public string? PortName { get; set; }
  public int BaudRate { get; set; } = 9600;
  /// <summary>
  /// Used by PrintService when rendering; a printer name with no definition falls back to a default
  /// profile.
  /// </summary>
  public PrinterProfile Profile { get; set; } = new();
  public PrinterTransportOptions Timeouts { get; set; } = new();
}
