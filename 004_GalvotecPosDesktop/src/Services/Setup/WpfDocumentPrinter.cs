using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>Prints a plain text document through the Windows print dialog.</summary>
public sealed class WpfDocumentPrinter : IDocumentPrinter
{
    public bool PrintText(string title, string text)
    {
        var dialog = new PrintDialog();
        // Cancelling the dialog counts as not printed.
        if (dialog.ShowDialog() != true) return false;

        var document = new FlowDocument(new Paragraph(new Run(text)))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            PagePadding = new System.Windows.Thickness(48),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth,
        };
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
        return true;
    }
}
