/*
 * Configures the print queue's polling interval, retry back-off bounds, attempt limit and how long
 * printed jobs are kept, plus event args carrying one job.
 */
namespace Galvotec.Pos.Printing.Queue;

public sealed class PrintQueueOptions
{
    /// <summary>Folder path for <c>FilePrintJobStore</c>.</summary>
    public string Directory { get; set; }
    public int PollIntervalMs { get; set; } = 2000;
    public int RetryBaseDelayMs { get; set; } = 1000;
    public int RetryMaxDelayMs { get; set; } = 30000;
    public int MaxAttempts { get; set; }
    public int KeepPrintedMinutes { get; set; } = 60;
}

public sealed class PrintJobEventArgs(PrintJob job) : EventArgs
{
    public PrintJob Job { get; } = job;
}
