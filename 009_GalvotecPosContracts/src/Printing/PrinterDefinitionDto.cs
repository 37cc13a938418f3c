/*
 * Describes one printer's settings, with validation attributes that reject out-of-range values
 * such as names over 40 characters, ports outside 1–65535 or enum values that are not defined.
 * Connection details for several transports sit side by side (Windows printer name, network host
 * and port, serial port name and baud rate), and nothing here requires the ones matching Transport
 * to be filled.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Printing;

public sealed record PrinterDefinitionDto
{
    [Required, StringLength(40, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    [EnumDataType(typeof(PrinterTransportKind))]
    public PrinterTransportKind Transport { get; init; } = PrinterTransportKind.Tcp;

    [StringLength(120)]
    public string? WindowsPrinterName { get; init; }

    [StringLength(100)]
    public string? Host { get; init; }

    [Range(1, 65535)]
    public int Port { get; init; } = 9100;

    [StringLength(20)]
    public string? PortName { get; init; }

    [Range(1200, 921600)]
    public int BaudRate { get; init; } = 9600;

    [EnumDataType(typeof(PrinterPaperWidth))]
    public PrinterPaperWidth PaperWidth { get; init; } = PrinterPaperWidth.Mm80;

    /// <summary>
    /// Null passes validation; a given width must be 24 to 64 characters.
    /// </summary>
    [Range(24, 64)]
    public int? CharsPerLine { get; init; }

    [EnumDataType(typeof(PrinterCodePage))]
    public PrinterCodePage CodePage { get; init; } = PrinterCodePage.Auto;

    /// <summary>
    /// Null passes validation; a given number must fit 0–255, a single byte.
    /// </summary>
    [Range(0, 255)]
    public int? CodePageCommandNumber { get; init; }

    [EnumDataType(typeof(PrinterCutMode))]
    public PrinterCutMode CutMode { get; init; } = PrinterCutMode.Partial;

    [EnumDataType(typeof(PrinterBeepStyle))]
    public PrinterBeepStyle BeepStyle { get; init; } = PrinterBeepStyle.Off;

    /// <summary>
    /// Only the length is checked, not that the text is valid hex.
    /// </summary>
    [StringLength(60)]
    public string? CustomBeepHex { get; init; }

    public bool SupportsImages { get; init; } = true;

    /// <summary>
    /// Nullable, so it has an unset state, unlike SupportsImages, which defaults to true.
    /// </summary>
    public bool? TextAsImage { get; init; }

    [EnumDataType(typeof(PrinterKind))]
    public PrinterKind Kind { get; init; } = PrinterKind.UsbVirtualCom;
}
