using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Purchasing;

/// <summary>
/// Sistemle konuşan işler (PDF, dosya, yazıcı). ViewModel'lar bunları doğrudan çağırmaz, buradan geçer.
/// Sınamada yerine başkası konur.
/// </summary>
public sealed class OrderSlipUiServices : IOrderSlipUiServices
{
   private readonly IShellLauncher _shell;

   public OrderSlipUiServices(IShellLauncher shell) => _shell = shell;

   /// <inheritdoc/>
   public byte[] CreatePdf(PurchaseDraftDto slip, byte[]? logo) => OrderSlipPdf.Create(slip, logo);

   /// <inheritdoc/>
   public Task WriteFileAsync(string path, byte[] bytes, CancellationToken ct) => File.WriteAllBytesAsync(path, bytes, ct);

   /// <inheritdoc/>
   public void Print(string path) => _shell.Print(path);

   /// <inheritdoc/>
   public string TempPath(string fileName)
   {
      // Slips share one fixed folder under the user's temp path. CreateDirectory does nothing if
      // the folder exists, and a repeated file name overwrites the earlier slip.
      var dir = Path.Combine(Path.GetTempPath(), "Galvotec.Pos", "siparis");
      Directory.CreateDirectory(dir);
      return Path.Combine(dir, fileName);
   }
}
