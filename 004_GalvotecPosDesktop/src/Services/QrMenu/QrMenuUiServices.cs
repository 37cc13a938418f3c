using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>
/// Sistemle konuşan işler (kabuk, pano, dosya, PDF). ViewModel'lar bunları doğrudan çağırmaz, buradan geçer.
/// Sınamada yerine başkası konur.
/// </summary>
public sealed class QrMenuUiServices : IQrMenuUiServices
{
   /// <summary>
   /// Both collaborators come from the container, and this class keeps no other state, so one
   /// shared instance serves every caller.
   /// </summary>
   private readonly IShellLauncher _shell;
   private readonly IClipboardService _clipboard;

   public QrMenuUiServices(IShellLauncher shell, IClipboardService clipboard)
   {
      _shell = shell;
      _clipboard = clipboard;
   }

   /// <inheritdoc/>
   public void OpenUrl(string url) => _shell.Open(url);

   /// <inheritdoc/>
   public bool CopyText(string text) => _clipboard.TrySetText(text);

   /// <inheritdoc/>
   public Task WriteFileAsync(string path, byte[] bytes, CancellationToken ct) => File.WriteAllBytesAsync(path, bytes, ct);

   /// <inheritdoc/>
   public Task<byte[]> ReadFileAsync(string path, CancellationToken ct) => File.ReadAllBytesAsync(path, ct);

   /// <inheritdoc/>
   public byte[] CreateCardsPdf(IReadOnlyList<QrCardItem> items, QrCardBranding brand, QrCardLayout layout) =>
      QrCardPdf.Create(items, brand, layout, 300);
}
