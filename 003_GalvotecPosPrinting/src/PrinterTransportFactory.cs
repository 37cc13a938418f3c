using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Pos.Printing;

/// <summary><see cref="PrinterDefinition"/> → <see cref="IPrinterTransport"/>.</summary>
public static class PrinterTransportFactory
{
  /// <summary>Tanımdan taşıyıcı üretir (WindowsPrinter / Tcp / Serial).</summary>
  public static IPrinterTransport Create(PrinterDefinition p) => p.Transport switch
  {
    PrinterTransportKind.WindowsPrinter =>
      new WindowsRawPrinterTransport(
        p.Name,
        p.WindowsPrinterName ?? throw new ArgumentException($"{p.Name}: WindowsPrinterName gerekli."),
        p.Timeouts),
    PrinterTransportKind.Tcp => new TcpPrinterTransport(
      p.Name,
      p.Host ?? throw new ArgumentException($"{p.Name}: Host gerekli."),
      p.Port,
      p.Timeouts),
    PrinterTransportKind.Serial => new SerialPrinterTransport(
      p.Name,
      p.PortName ?? throw new ArgumentException($"{p.Name}: PortName gerekli."),
      p.BaudRate,
      p.Timeouts),
    _ => throw new ArgumentOutOfRangeException(nameof(p), p.Transport, "Bilinmeyen taşıma tipi.")
  };
}
