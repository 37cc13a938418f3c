/*
 * Sends bytes to a Windows print queue as one RAW document through winspool. SendCoreAsync copies
 * the bytes and runs the blocking native calls on a pool thread. WriteRaw opens the printer,
 * starts a document and a page, then writes a pinned buffer. Nested finally blocks end the page,
 * the document and the handle in reverse order, so each step that was opened is closed even when a
 * later step throws. Native failures surface as Win32Exception, which the base class retries.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galvotec.Pos.Printing.Transport;

/// <summary>
/// Windows spooler üzerinden ham (RAW) byte gönderen taşıyıcı. ESC/POS çıktısı için
/// doğru yol <c>RAW</c>'dır: driver üretilen byte'lara dokunmaz. Yalnız Windows'ta çalışır;
/// diğer platformda <see cref="PlatformNotSupportedException"/> fırlatır.
/// </summary>
public sealed class WindowsRawPrinterTransport : PrinterTransportBase
{
  public WindowsRawPrinterTransport(string name, string printerName, PrinterTransportOptions? options = null)
    : base(name, options)
  {
    PrinterName = printerName;
  }

  public string PrinterName { get; }

  protected override Task SendCoreAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
  {
    // WriteRaw needs a byte[] it can pin, so the memory is first copied into its own array.
    var bytes = data.ToArray();
    // WaitAsync(ct) lets the caller stop waiting, but a native write that is already running is
    // not interrupted.
    return Task.Run(() =>
    {
      // The check runs inside the task, so the exception arrives through the returned task; the
      // base class does not retry it.
      if (!OperatingSystem.IsWindows())
        throw new PlatformNotSupportedException("Windows yazıcı kuyruğu yalnız Windows'ta kullanılabilir.");
      WriteRaw(PrinterName, bytes, Name);
    }, ct).WaitAsync(ct);
  }

  [SupportedOSPlatform("windows")]
  private static void WriteRaw(string printerName, byte[] bytes, string docName)
  {
    // GetLastWin32Error gives a meaningful code only because the imports set SetLastError = true.
    if (!NativeMethods.OpenPrinter(printerName, out var hPrinter, nint.Zero))
      throw new Win32Exception(Marshal.GetLastWin32Error(), $"Yazıcı açılamadı: {printerName}");
    try
    {
      // The level argument 1 matches DOC_INFO_1. pOutputFile is left null, and the RAW data type
      // passes the bytes through unchanged.
      var di = new NativeMethods.DOC_INFO_1 { pDocName = $"GALVOTEC {docName}", pDataType = "RAW" };
      if (!NativeMethods.StartDocPrinter(hPrinter, 1, di))
        throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter başarısız.");
      try
      {
        if (!NativeMethods.StartPagePrinter(hPrinter))
          throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter başarısız.");
        try
        {
          // Pinning stops the GC from moving the array while native code reads its address.
          var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
          try
          {
            // A short write, where written is less than the length, also counts as a failure.
            if (!NativeMethods.WritePrinter(hPrinter, handle.AddrOfPinnedObject(), bytes.Length, out var written)
                || written != bytes.Length)
              throw new Win32Exception(Marshal.GetLastWin32Error(), "WritePrinter başarısız.");
          }
          finally { handle.Free(); }
        }
        finally { NativeMethods.EndPagePrinter(hPrinter); }
      }
      finally { NativeMethods.EndDocPrinter(hPrinter); }
    }
    finally { NativeMethods.ClosePrinter(hPrinter); }
  }

  private static class NativeMethods
  {
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool StartDocPrinter(nint hPrinter, int level, [In] DOC_INFO_1 di);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool WritePrinter(nint hPrinter, nint pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Sequential Unicode layout keeps the field order and string encoding that the native
    /// structure expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal sealed class DOC_INFO_1
    {
      [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
      [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
      [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }
  }
}
