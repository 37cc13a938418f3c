/*
 * Wraps every concrete transport's SendCoreAsync in one retry-and-timeout loop. Each attempt gets
 * its own cancellation source that fires after the connect and write timeouts added together. A
 * cancel by the caller is rethrown at once. A timeout or one of the listed I/O faults is kept and
 * retried after RetryDelayMs. When the attempts run out, the last fault is wrapped in
 * PrinterTransportException.
 */
namespace Galvotec.Pos.Printing.Transport;

/// <summary>
/// Yeniden deneme ve zaman aşımı yönetimini üstlenen taşımalar için ortak üst sınıf.
/// Somut taşıyıcı sadece <see cref="SendCoreAsync"/>'i uygular.
/// </summary>
public abstract class PrinterTransportBase : IPrinterTransport
{
  protected PrinterTransportBase(string name, PrinterTransportOptions? options)
  {
    Options = options ?? new PrinterTransportOptions();
    Name = name;
  }

  protected PrinterTransportOptions Options { get; }

  public string Name { get; }

  public async Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
  {
    Exception? last = null;
    // A negative ImmediateRetries is clamped to 0. The default of 1 gives two attempts, 0 and 1.
    for (var attempt = 0; attempt <= Math.Max(0, Options.ImmediateRetries); attempt++)
    {
      if (attempt > 0) await Task.Delay(Options.RetryDelayMs, ct).ConfigureAwait(false);
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // With the default options, each attempt is cut off after 3000 + 10000 = 13000 ms.
      cts.CancelAfter(Options.ConnectTimeoutMs + Options.WriteTimeoutMs);
      try
      {
        await SendCoreAsync(data, cts.Token).ConfigureAwait(false);
        return; // GÖNDERİLDİ
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        // The filter checks the caller's token, so only a caller cancel lands here; the
        // per-attempt timer falls through to the next clause.
        throw; // iptal yeniden denenmez
      }
      catch (OperationCanceledException oce)
      {
        last = new TimeoutException($"{Name}: yazıcı zaman aşımı.", oce); // linked cancel → timeout
      }
      catch (Exception ex) when (ex is System.IO.IOException or System.Net.Sockets.SocketException
        or UnauthorizedAccessException or System.ComponentModel.Win32Exception
        or InvalidOperationException or PrinterTransportException)
      {
        // Any exception type not in this list leaves the loop at once, with no retry.
        last = ex;
      }
    }
    throw new PrinterTransportException($"{Name}: yazdırılamadı ({last?.Message}).", last);
  }

  protected abstract Task SendCoreAsync(ReadOnlyMemory<byte> data, CancellationToken ct);
}
