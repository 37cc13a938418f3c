using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Documents;

/// <summary>
/// A printer-agnostic print document: receipts, kitchen tickets, labels and report
/// slips are <see cref="PrintDocument"/>s assembled by platform code from business
/// data, then translated to ESC/POS bytes per printer profile by
/// <see cref="EscPosRenderer"/>. One render path, every printer — switching the POS
/// to a new printer is a profile change, not a document-code change.
/// </summary>
public abstract record PrintElement;

/// <summary>A line of text with wrap, alignment and styling.</summary>
public sealed record TextElement(
    string Text,
    TextAlign Align = TextAlign.Left,
    bool Bold = false,
    TextSize Size = TextSize.Normal,
    bool Underline = false,
    bool Inverse = false) : PrintElement;

/// <summary>A full-width separator line (Char repeated to the profile width).</summary>
public sealed record SeparatorElement(char Char = '-') : PrintElement;

/// <summary>Two column-aligned pieces of text on one row (e.g. label / amount).</summary>
public sealed record ColumnsElement(
    string Left,
    string Right,
    bool Bold = false,
    TextSize Size = TextSize.Normal) : PrintElement;

/// <summary>
/// A fixed-width table row from column specs (see <see cref="TableColumn"/>).
/// </summary>
public sealed record TableRowElement(
    IReadOnlyList<TableColumn> Columns,
    IReadOnlyList<string> Values,
    bool Bold = false) : PrintElement;
