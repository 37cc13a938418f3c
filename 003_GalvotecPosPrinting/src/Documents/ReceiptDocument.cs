using System;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Documents;

// Concrete PrintElement variants. Each addresses one byte-stream feature the
// printers firmware exposes via ESC/POS — QR codes, barcodes, raster images,
// feeds, cuts, drawer kicks, beeps, and arbitrary raw bytes.

/// <summary>QR code (GS ( k commands).</summary>
public sealed record QrElement(
    string Data,
    int ModuleSize = 6,
    QrErrorLevel Level = QrErrorLevel.M,
    TextAlign Align = TextAlign.Center) : PrintElement;

/// <summary>1D barcode (GS k).</summary>
public sealed record BarcodeElement(
    BarcodeType Type,
    string Data,
    int Height = 80,
    int ModuleWidth = 2,
    BarcodeHriPosition Hri = BarcodeHriPosition.Below,
    TextAlign Align = TextAlign.Center) : PrintElement;

/// <summary>Print N empty lines (feeds the paper).</summary>
public sealed record FeedElement(int Lines = 1) : PrintElement;

/// <summary>Cut the paper.</summary>
public sealed record CutElement : PrintElement;

/// <summary>Pulse the cash-drawer kick pin.</summary>
public sealed record DrawerKickElement(int Pin = 0) : PrintElement;

/// <summary>Audible beeps via the printer's piezo buzzer (BEL-like command,
/// dialect-dependent).</summary>
public sealed record BeepElement(int Times = 2, int Duration = 3) : PrintElement;

/// <summary>Raw bytes that don't fit into any of the higher-level element
/// shapes — typically used for vendor-specific firmware extensions the host
/// has hand-encoded.</summary>
public sealed record RawElement(byte[] Bytes) : PrintElement;

/// <summary>Monochrome raster bitmap.</summary>
public sealed record RasterImageElement(
    MonoBitmap Image,
    TextAlign Align = TextAlign.Center) : PrintElement;

/// <summary>One row consisting of a label and an amount.</summary>
public sealed record GrandTotalElement(string Label, string Amount) : PrintElement;
