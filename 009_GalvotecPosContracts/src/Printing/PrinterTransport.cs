using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Printing;

/// <summary>
/// Printer connection type (ESC/POS). Windows printers print via GDI;
/// TCP and COM/serial print raw ESC/POS bytes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrinterTransportKind
{
    /// <summary>Windows-registered printer — GDI driver; prints the ESC/POS Graphics image only.</summary>
    WindowsPrinter = 0,

    /// <summary>Direct network printer on TCP port (typically 9100).</summary>
    Tcp = 1,

    /// <summary>Direct serial / USB-serial (COM port).</summary>
    Serial = 2
}

/// <summary>Receipt paper width.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrinterPaperWidth
{
    /// <summary>
    /// The numeric values equal the width in millimetres, but the JSON converter writes the member
    /// name, so renaming a member changes the wire value.
    /// </summary>
    Mm58 = 58,
    Mm80 = 80
}
