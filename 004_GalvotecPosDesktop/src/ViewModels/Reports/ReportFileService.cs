/*
 * Opens or prints report files through the shell's associated application. Open ignores failures,
 * while Print reports them as false.
 */
using System.Diagnostics;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

public sealed class ReportFileService : IReportFileService
{
    public void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception) { /* sessiz */ }
    }

    public bool Print(string path)
    {
        try
        {
            // The print verb asks the associated application to print. True only means the launch
            // did not throw, not that printing finished.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "print",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            return true;
        }
        catch (Exception) { return false; }
    }
}
