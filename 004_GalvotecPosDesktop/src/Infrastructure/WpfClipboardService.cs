/*
 * Copies text to the clipboard, retrying up to three times with a short pause when the call throws
 * `COMException`.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Panoya metin yazar; pano başka süreçte meşgulse birkaç kez yeniden dener.</summary>
public sealed class WpfClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (COMException)
            {
                // A 60 ms pause between tries; the last failed try also sleeps before returning
                // false.
                Thread.Sleep(60);
            }
        }

        return false;
    }
}
