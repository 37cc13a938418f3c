using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Galvotec.Destek;

/// <summary>A remote support start that failed; the message is shown to the user.</summary>
public sealed class Kod16DestekException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Runs the remote support core (Lokmo_Destek.exe, a separate program installed beside the till):
/// the core answers with its connection id and one-time password on standard output as
/// <c>id=…</c> and <c>password=…</c> lines, and keeps running while the session lasts.
/// </summary>
public sealed class Kod16DestekProcess(string corePath)
{
    private Process? _process;

    public string CorePath { get; } = corePath;

    public bool IsRunning => _process is { HasExited: false };

    public event EventHandler? Exited;

    public async Task<(string Code, string Password)> StartAsync(CancellationToken ct)
    {
        Stop();
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(CorePath, "--start")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            }) ?? throw new Kod16DestekException("Destek yazılımı başlatılamadı.");
        }
        catch (Win32Exception ex)
        {
            throw new Kod16DestekException("Destek yazılımı başlatılamadı.", ex);
        }

        process.EnableRaisingEvents = true;
        process.Exited += (_, e) => Exited?.Invoke(this, e);
        _process = process;
        string? id = null, password = null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            while ((id is null || password is null) && await process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false) is { } line)
            {
                if (line.StartsWith("id=", StringComparison.OrdinalIgnoreCase)) id = line[3..].Trim();
                else if (line.StartsWith("password=", StringComparison.OrdinalIgnoreCase)) password = line[9..].Trim();
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Stop();
            throw new Kod16DestekException("Destek yazılımı bağlantı kodu vermedi.");
        }

        if (id is null || password is null)
        {
            Stop();
            throw new Kod16DestekException("Destek yazılımı bağlantı kodu vermedi.");
        }

        return (id, password);
    }

    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }

        process.Dispose();
    }

    /// <summary>Whether the core can reach its relay: it is asked to check and must finish in time with success.</summary>
    public static async Task<bool> CanReachServerAsync(int timeoutMs)
    {
        var path = Environment.GetEnvironmentVariable("GALVOTEC_DESTEK_CORE")
            ?? Path.Combine(AppContext.BaseDirectory, "Support", "Lokmo_Destek.exe");
        if (!File.Exists(path)) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, "--check") { UseShellExecute = false, CreateNoWindow = true });
            if (process is null) return false;
            using var timeout = new CancellationTokenSource(timeoutMs);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or OperationCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>"123 456 789": the connection id in groups of three.</summary>
    public static string FormatId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        var digits = id.Replace(" ", string.Empty, StringComparison.Ordinal);
        return string.Join(' ', Enumerable.Range(0, (digits.Length + 2) / 3)
            .Select(i => digits.Substring(i * 3, Math.Min(3, digits.Length - i * 3))));
    }

    /// <summary>The password as shown: trimmed, upper case.</summary>
    public static string FormatPassword(string? password) =>
        string.IsNullOrWhiteSpace(password) ? string.Empty : password.Trim().ToUpper(CultureInfo.InvariantCulture);
}
