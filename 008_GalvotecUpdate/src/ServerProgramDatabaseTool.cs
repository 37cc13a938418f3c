using System.Diagnostics;

namespace Galvotec.Update;

/// <summary>
/// Veritabanı işlerini kurulu sunucu programının kendi komut satırı çalıştırır:
/// <c>Galvotec.Pos.Server.exe restore &lt;yedek&gt;</c> ve <c>db-request &lt;istek&gt; &lt;sonuç&gt;</c>.
/// Çıkış kodu 0 değilse komutun çıktısıyla hata atılır.
/// </summary>
public sealed class ServerProgramDatabaseTool(IUpdateLog log) : IDatabaseTool, IDatabaseRequestRunner
{
    public Task RestoreAsync(string installDir, string backupFile, CancellationToken ct) =>
        RunAsync(installDir, ["restore", backupFile], ct);

    public Task ExecuteRequestAsync(string serverDir, string requestFile, string resultFile, CancellationToken ct) =>
        RunAsync(serverDir, ["db-request", requestFile, resultFile], ct);

    private async Task RunAsync(string serverDir, string[] arguments, CancellationToken ct)
    {
        var start = new ProcessStartInfo(Path.Combine(serverDir, UpdatePaths.ComponentExe(UpdateFormat.ComponentServer)))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = serverDir,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        log.Info("Sunucu komutu: " + arguments[0]);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Başlatılamadı: " + start.FileName);
        var error = process.StandardError.ReadToEndAsync(ct);
        var output = await process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"Sunucu komutu '{arguments[0]}' çıkış {process.ExitCode}: {(output + await error).Trim()}");
    }
}
