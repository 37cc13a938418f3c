using System.Diagnostics;

namespace Galvotec.Pos.Desktop.Infrastructure;

public interface IShellLauncher
{
    void Open(string uri);
    /// <summary>
    /// The default implementation only opens the path; implementers that support printing override
    /// it.
    /// </summary>
    void Print(string path) => Open(path);
}

/// <summary>URL'leri ve dosyaları işletim sistemi kabuğuyla açar/yazdırır; hatalar yutulur.</summary>
public sealed class ShellLauncher : IShellLauncher
{
    public void Open(string uri)
    {
        // Every failure is swallowed, so callers get no signal when nothing opened.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception) { }
    }

    /// <summary>
    /// Dosyayı kabuğun yazdırma fiiliyle gizli pencerede işler; başarısız olursa dosyayı açar.
    /// </summary>
    public void Print(string path)
    {
        try
        {
            // The window is hidden because only the print verb's side effect is wanted, not the
            // handler's window.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = baa.gaz.aYN(), CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Exception)
        {
            // If no print handler is registered, the user gets the file opened and can print it by
            // hand.
            Open(path); // yazdırma başarısız — aç
        }
    }
}
