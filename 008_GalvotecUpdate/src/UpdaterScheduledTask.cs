#pragma warning disable CA1416 // Yalnız Windows (Görev Zamanlayıcı).
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Update;

/// <summary>
/// Güncelleyiciyi çalıştıran zamanlanmış görevi XML ile kurar, kaldırır ve çalıştırır. Görev <b>SYSTEM</b>
/// hesabıyla; açılışta (2 dk gecikmeyle) ve her gün 03:30'da çalışır, ikinci örnek başlatılmaz, pilde de
/// çalışır. Görevin güvenlik tanımı sunucu hizmetinin SID'ine okuma/çalıştırma izni verir.
/// </summary>
public static class UpdaterScheduledTask
{
    /// <summary>
    /// The task name sits in the GALVOTEC folder; the success log line below shows a different
    /// folder name.
    /// </summary>
    public const string TaskName = @"\GALVOTEC\Kod16Updater";

    public const string ServiceName = "Kod16PosServer";

    /// <summary>Hizmet adından Windows'un türettiği hizmet SID'i (S-1-5-80 ailesi).</summary>
    public static string ServiceSid(string serviceName)
    {
        // SHA-1 burada güvenlik özelliği değil; Windows'un servis adı → SID türetmesinin belirlenimli
        // parçasıdır (büyük harfli adın UTF-16 özeti, beş adet 32 bitlik alt yetki).
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        // Each 4 bytes of the 20-byte hash is read as one subauthority in machine byte order
        // (little-endian on Windows).
        var parts = Enumerable.Range(0, 5).Select(i => BitConverter.ToUInt32(hash, i * 4).ToString());
        return "S-1-5-80-" + string.Join('-', parts);
    }

    /// <summary>Güncelleyici Tools\Updater altındaysa görevin önce çalıştıracağı kurtarma eylemi; değilse null.</summary>
    public static (string Program, string Arguments)? RecoveryAction(string updaterExe)
    {
        var updaterDir = Path.GetDirectoryName(updaterExe);
        if (updaterDir is null || !string.Equals(Path.GetFileName(updaterDir), "Updater", StringComparison.OrdinalIgnoreCase))
            return null;
        var toolsDir = Path.GetDirectoryName(updaterDir);
        if (toolsDir is null || !string.Equals(Path.GetFileName(toolsDir), "Tools", StringComparison.OrdinalIgnoreCase))
            return null;
        var tools = Path.Combine(toolsDir, "SetupTools", "Galvotec.Setup.Tools.exe");
        // These characters would change meaning inside the cmd.exe command line, so such a path
        // gets no recovery action.
        if (tools.IndexOfAny(['%', '"', '^', '!']) >= 0) return null;
        // cmd.exe üzerinden çalışır; kurtarma aracının çıkış kodu yok sayılır (exit /b 0).
        return (Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            $"/d /c \"\"{tools}\" updater-recover & exit /b 0\"");
    }

    public static string BuildXml(string updaterExe)
    {
        // Protected DACL: SYSTEM and Administrators get full access; Users and the server service
        // SID may only read and run the task.
        var sd = "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;BU)(A;;GRGX;;;" + ServiceSid(ServiceName) + ")";
        // When a recovery action exists it becomes the first Exec and runs before the updater.
        var recovery = RecoveryAction(updaterExe) is { } r
            ? $"<Exec><Command>{System.Security.SecurityElement.Escape(r.Program)}</Command>" +
              $"<Arguments>{System.Security.SecurityElement.Escape(r.Arguments)}</Arguments></Exec>\n    "
            : "";
        return
            $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Author>GALVOTEC Dijital Çözüm Hizmetleri</Author>
                <Description>Pelrito imzalı güncelleme uygulayıcısı (docs/21). Yalnız GALVOTEC imzalı, daha yeni paketleri uygular.</Description>
                <SecurityDescriptor>{{sd}}</SecurityDescriptor>
              </RegistrationInfo>
              <Triggers>
                <BootTrigger><Enabled>true</Enabled><Delay>PT2M</Delay></BootTrigger>
                <CalendarTrigger><StartBoundary>2026-01-01T03:30:00</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
              </Settings>
              <Actions Context="Author">
                {{recovery}}<Exec><Command>"{{updaterExe}}"</Command><Arguments>run</Arguments></Exec>
              </Actions>
            </Task>
            """;
    }

    /// <summary>Görevi kaydeder (varsa üzerine yazar). 0 = tamam.</summary>
    public static int Install(string updaterExe, IUpdateLog log)
    {
        // Görev XML'i geçici dosyaya yazılır ve schtasks ile kaydedilir.
        var xmlPath = Path.Combine(Path.GetTempPath(), "galvotec-updater-task-" + Guid.NewGuid().ToString("N")[..8] + ".xml");
        // UTF-16 encoding matches the encoding declared in the XML header.
        File.WriteAllText(xmlPath, BuildXml(updaterExe), Encoding.Unicode);
        try
        {
            var rc = RunSchtasks($"/create /tn \"{TaskName}\" /xml \"{xmlPath}\" /f", log);
            if (rc == 0) log.Info("Zamanlanmış görev kaydedildi: \\GALVOTEC\\Kod16Updater");
            return rc;
        }
        finally
        {
            // The temp file is removed even if registration fails; a failed delete is ignored.
            try { File.Delete(xmlPath); } catch (IOException) { }
        }
    }

    public static int Uninstall(IUpdateLog log) => RunSchtasks("/delete /tn \"" + TaskName + "\" /f", log);

    public static int Run(IUpdateLog log) => RunSchtasks("/run /tn \"" + TaskName + "\"", log);

    /// <summary>Kurulu görevde kurtarma eylemi var mı; null = okunamadı.</summary>
    public static bool? HasRecoveryAction()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe",
                $"/query /tn \"{TaskName}\" /xml")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return null;
            // stderr is read asynchronously while stdout is drained, so neither full pipe can
            // block the child.
            var err = p.StandardError.ReadToEndAsync();
            var xml = p.StandardOutput.ReadToEnd();
            err.Wait(5000);
            // A timeout or non-zero exit, such as no task installed, gives null rather than false.
            if (!p.WaitForExit(30000) || p.ExitCode != 0) return null;
            return xml.Contains("updater-recover", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    private static int RunSchtasks(string args, IUpdateLog log)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // stdout is read to its end before stderr; enough stderr output can fill its pipe and
        // stall both the child and this read.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // The 30 s wait result is ignored; reading ExitCode on a child that is still running
        // throws.
        p.WaitForExit(30000);
        if (p.ExitCode != 0)
            log.Warn($"schtasks {args.Split(' ')[0]} çıkış {p.ExitCode}: {output.Trim()}");
        return p.ExitCode;
    }
}
