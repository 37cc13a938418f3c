using System.Net.Sockets;

namespace Galvotec.Pos.Printing.Transport;

/// <summary>
/// RAW 9100/TCP taşıyıcı: bağlan → yaz + flush → soket yarım kapanış.
/// Her gönderimde YENİ bağlantı açılır (kalıcı bağlantı değil).
/// </summary>
public sealed class TcpPrinterTransport : PrinterTransportBase
{
  public TcpPrinterTransport(string name, string host, int port = 9100, PrinterTransportOptions? options = null)
    : base(name, options)
  {
    Host = host;
    Port = port;
  }

  public string Host { get; }
  public int Port { get; }

  protected override async Task SendCoreAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
  {
    // A new connection per send; NoDelay pushes small writes without waiting to coalesce.
    using var client = new TcpClient { NoDelay = true };
    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
    {
      // Connect gets its own shorter limit inside the per-attempt deadline set by the base class.
      connectCts.CancelAfter(Options.ConnectTimeoutMs);
      await client.ConnectAsync(Host, Port, connectCts.Token).ConfigureAwait(false);
    }
    var stream = client.GetStream();
    await stream.WriteAsync(data, ct).ConfigureAwait(false);
    await stream.FlushAsync(ct).ConfigureAwait(false);
    // Half-closing signals end of data so the printer can process the job before the socket is
    // disposed.
    client.Client.Shutdown(SocketShutdown.Send); // veri tampondan çıksın
  }
}
