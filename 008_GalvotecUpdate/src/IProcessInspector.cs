namespace Galvotec.Update;

/// <summary>Bir yürütülebilir dosyadan çalışan süreç var mı.</summary>
public interface IProcessInspector
{
    bool IsRunning(string exePath);

    /// <summary>True once no process runs from the file; false when the timeout passed first.</summary>
    Task<bool> WaitForExitAsync(string exePath, TimeSpan timeout, CancellationToken ct);
}
