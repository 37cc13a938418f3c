namespace Galvotec.Pos.Printing.Transport;

/// <summary>Ham baytları bir yazıcıya ileten taşıyıcı (TCP, seri, Windows kuyruğu, önizleme).</summary>
public interface IPrinterTransport
{
  /// <summary>Yazıcının POS'taki adı.</summary>
  string Name { get; }

  /// <summary>Baytları gönderir; başarısızlıkta <see cref="PrinterTransportException"/> fırlatır.</summary>
  Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);
}
