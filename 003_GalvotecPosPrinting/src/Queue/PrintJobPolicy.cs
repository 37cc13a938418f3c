namespace Galvotec.Pos.Printing.Queue;

/// <summary>
/// Retention and droppability of a print job.
/// </summary>
public sealed record PrintJobPolicy(TimeSpan MaxAge, bool DeleteWhenPrinted = true);

/// <summary>
/// Raised with the jobs removed from one printer's queue together, so a handler sees the whole
/// batch for that printer.
/// </summary>
public sealed class PrintJobsDroppedEventArgs(
    string printerName,
    IReadOnlyList<PrintJob> jobs) : EventArgs
{
    public string PrinterName { get; } = printerName;
    public IReadOnlyList<PrintJob> Jobs { get; } = jobs;
}
