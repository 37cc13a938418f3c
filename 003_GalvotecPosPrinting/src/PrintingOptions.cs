using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Routing;

namespace Galvotec.Pos.Printing;

/// <summary>Yazıcı hattının ayarları; <c>appsettings.json → Printing</c>.</summary>
public sealed class PrintingOptions
{
  /// <summary>
  /// Configuration section name that binds this class.
  /// </summary>
  public const string SectionName = "Printing";

  /// <summary>
  /// Lookups by Find compare names case-insensitively, so two entries differing only in case
  /// resolve to the first.
  /// </summary>
  public List<PrinterDefinition> Printers { get; set; } = new();
  public PrinterRoutingOptions Routing { get; set; } = new();
  public PrintQueueOptions Queue { get; set; } = new();
  /// <summary>Yazıcıya hiçbir şey gönderilmez; her iş önizleme olarak yakalanır.</summary>
  public bool PreviewOnly { get; set; }
  /// <summary>Hesap fişinde KDV dökümü basılır.</summary>
  public bool BillShowsVat { get; set; } = true;
  /// <summary>Bir yazıcının tanımını ada göre bulur; yoksa <c>null</c>.</summary>
  public PrinterDefinition? Find(string name) =>
    Printers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
