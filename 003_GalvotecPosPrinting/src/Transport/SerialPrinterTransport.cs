/*
 * Sends a job over a serial port with 8 data bits, no parity and one stop bit. A fresh port is
 * opened for each call and disposed on return. Retries and the overall timeout come from the base
 * class.
 */
using System.IO.Ports;

namespace Galvotec.Pos.Printing.Transport;

/// <summary>
/// Seri port (RS-232) taşıyıcı. Windows'ta <c>COM3</c>; Linux/macOS'ta <c>/dev/ttyUSB0</c>.
/// </summary>
public sealed class SerialPrinterTransport : PrinterTransportBase
{
  private readonly int _baudRate;
  private readonly Handshake _handshake;

  public SerialPrinterTransport(string name, string portName, int baudRate = 9600,
    PrinterTransportOptions? options = null, Handshake handshake = Handshake.None)
    : base(name, options)
  {
    _baudRate = baudRate;
    _handshake = handshake;
    PortName = portName;
  }

  public string PortName { get; }

  protected override async Task SendCoreAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
  {
    using var port = new SerialPort(PortName, _baudRate, Parity.None, 8, StopBits.One)
    {
      Handshake = _handshake,
      WriteTimeout = Options.WriteTimeoutMs
    };
    // Open throws IOException or UnauthorizedAccessException when the port is missing or busy; the
    // base class retries both.
    port.Open();
    await port.BaseStream.WriteAsync(data, ct).ConfigureAwait(false);
    await port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
  }
}
