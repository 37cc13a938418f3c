using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Documents;

/// <summary>
/// Başlık + sıralı öğeler. Şablonlar öğeleri akıcı yöntemlerle ekler; <see cref="Elements"/>
/// listesi çağıranın araya öğe koyabilmesi ya da çıkarabilmesi için açıktır.
/// </summary>
public sealed class PrintDocument(string title)
{
    /// <summary>Kuyruktaki işin açıklaması olarak da kullanılır.</summary>
    public string Title { get; } = title;

    public List<PrintElement> Elements { get; } = [];

    public PrintDocument Add(PrintElement element)
    {
        Elements.Add(element);
        return this;
    }

    /// <summary><paramref name="reverse"/>: siyah zemin üstüne beyaz (GS B).</summary>
    public PrintDocument Text(string text, TextAlign align = TextAlign.Left, bool bold = false,
        TextSize size = TextSize.Normal, bool reverse = false)
        => Add(new TextElement(text, align, bold, size, Inverse: reverse));

    public PrintDocument Center(string text, bool bold = false, TextSize size = TextSize.Normal)
        => Text(text, TextAlign.Center, bold, size);

    public PrintDocument Columns(string left, string right, bool bold = false, TextSize size = TextSize.Normal)
        => Add(new ColumnsElement(left, right, bold, size));

    public PrintDocument Separator(char c = '-') => Add(new SeparatorElement(c));

    public PrintDocument Row(IReadOnlyList<TableColumn> columns, IReadOnlyList<string> values)
        => Add(new TableRowElement(columns, values));

    public PrintDocument BoldRow(IReadOnlyList<TableColumn> columns, IReadOnlyList<string> values)
        => Add(new TableRowElement(columns, values, Bold: true));

    public PrintDocument Feed(int lines = 1) => Add(new FeedElement(lines));

    public PrintDocument Qr(string data) => Add(new QrElement(data));

    public PrintDocument Image(MonoBitmap image, TextAlign align = TextAlign.Center)
        => Add(new RasterImageElement(image, align));

    public PrintDocument GrandTotal(string label, string amount) => Add(new GrandTotalElement(label, amount));

    public PrintDocument Beep() => Add(new BeepElement());

    public PrintDocument Cut() => Add(new CutElement());
}
