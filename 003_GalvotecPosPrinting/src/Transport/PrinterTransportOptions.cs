namespace Galvotec.Pos.Printing.Transport;

/// <summary>
/// Yazıcı zaman aşımı ve yeniden deneme ayarları. Bir iş için toplam en çok
/// 1 + <see cref="ImmediateRetries"/> deneme yapılır.
/// </summary>
public sealed class PrinterTransportOptions
{
  /// <summary>TCP bağlantı kurma zaman aşımı (ms).</summary>
  public int ConnectTimeoutMs { get; set; } = 3000;
  /// <summary>Bağlantı kurulduktan sonraki yazma+flush zaman aşımı (ms).</summary>
  public int WriteTimeoutMs { get; set; } = 10000;
  /// <summary>Anlık yeniden deneme sayısı (toplam deneme = 1 + bu değer). 0 → yeniden deneme yok.</summary>
  public int ImmediateRetries { get; set; } = 1;
  /// <summary>Yeniden denemeler arası bekleme (ms).</summary>
  public int RetryDelayMs { get; set; } = 300;
}
