namespace Galvotec.Pos.Printing.Transport;

/// <summary>Yazıcı taşıma/yazdırma hatası; <see cref="Exception.InnerException"/> taraması için.</summary>
public sealed class PrinterTransportException(string message, Exception? inner = null)
  : Exception(message, inner);
