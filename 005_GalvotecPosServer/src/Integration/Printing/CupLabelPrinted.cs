/*
 * Immutable record of one cup label print, with printer, time and reprint flag.
 */
using Galvotec.Pos.Printing.Labels;

namespace Galvotec.Pos.Server.Integration.Printing;

public sealed record CupLabelPrinted(
    Guid OrderId,
    Guid? LineId,
    CupLabelData Data,
    bool Reprint,
    string PrinterName,
    DateTimeOffset At);
