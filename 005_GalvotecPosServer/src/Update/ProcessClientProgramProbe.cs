using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Galvotec.Update;

namespace Galvotec.Pos.Server.Update;

public sealed class ProcessClientProgramProbe : IClientProgramProbe
{
    /// <summary>
    /// Returns true when the check itself fails, so callers treat "unknown" as "running" and hold
    /// off the update.
    /// </summary>
    public bool IsDesktopRunning()
    {
        try
        {
            // Το όνομα της διεργασίας βγαίνει από το όνομα του EXE του component.
            Process[] processes = Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(UpdatePaths.ComponentExe(UpdateFormat.ComponentDesktop)));
            // Every Process returned holds an OS handle, so all of them are disposed whether or
            // not the count check succeeds.
            try
            {
                return processes.Length > 0;
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // Αν δεν μπορώ να βεβαιωθώ ότι ο Client είναι κλειστός, τον θεωρώ ανοιχτό.
            return true;
        }
    }
}
