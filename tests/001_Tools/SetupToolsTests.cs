using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Galvotec.Setup.Tools;

namespace Galvotec.Tests.SetupTools;

/// <summary>
/// The tool runs as its own process (dotnet Galvotec.Setup.Tools.dll), so its environment (ProgramData,
/// the user's data folder, GALVOTEC_SETUP_ANY_OS) is set for that process only.
/// </summary>
public sealed class SetupToolsTests : IDisposable
{
    private const string Fingerprint = "ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12";

    private readonly string _dir = Directory.CreateTempSubdirectory("galvotec-tools-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ParseReadsCommandsAndOptions()
    {
        var o = SetupOptions.Parse(["uninstall-service", "--sql-user", "--no-start", "--timeout", "5", "--mode", "terminal",
            "--client-dir", "c", "--after-pid", "42"]);

        Assert.Equal(SetupCommand.UninstallService, o.Command);
        Assert.False(o.UseIntegratedSecurity);
        Assert.False(o.StartServiceAfterConfigure);
        Assert.Equal(5, o.StopTimeoutSeconds);
        Assert.Equal(ClientMode.Terminal, o.Mode);
        Assert.Equal("c", o.ClientDir);
        Assert.Equal(42, o.AfterPid);
        Assert.Equal(ClientMode.Terminal, SetupOptions.Parse(["configure-terminal"]).Mode);
    }

    [Theory]
    [InlineData("wait-health", "--nope")]
    [InlineData("wait-health", "--timeout")]
    [InlineData("wait-health", "--timeout", "abc")]
    [InlineData("pair-client", "--mode", "other")]
    public void ParseRefusesBadOptions(params string[] args)
    {
        Assert.Throws<ArgumentException>(() => SetupOptions.Parse(args));
    }

    [Fact]
    public void AnUnknownCommandIsAUsageError()
    {
        var (code, output) = Run(null, "bogus");

        Assert.Equal(2, code);
        Assert.Contains("Hata: Bilinmeyen komut: bogus", output);
        Assert.Contains("Kullanım:", output);
    }

    [Fact]
    public void OffWindowsTheToolRefusesUnlessAllowed()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var (code, _) = Run(new() { ["GALVOTEC_SETUP_ANY_OS"] = "" }, "set-admin-pin", "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal(3, code);
        Assert.Contains("yalnız Windows", File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "logs")).Single()));
    }

    [Fact]
    public void PairClientWritesTheDefaultsThatSeedUserHandsToTheDesktop()
    {
        var client = Path.Combine(_dir, "client");
        var userData = Path.Combine(_dir, "user");
        var grouped = string.Join(" ", Fingerprint.Chunk(4).Select(c => new string(c)));

        var (paired, _) = Run(null, "pair-client", "--mode", "terminal", "--server-url", "https://127.0.0.1:1",
            "--fingerprint", grouped, "--client-dir", client, "--log-dir", Path.Combine(_dir, "logs"));
        var (seeded, _) = Run(new() { ["XDG_DATA_HOME"] = userData }, "seed-user", "--client-dir", client,
            "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal(0, paired);
        using var defaults = JsonDocument.Parse(File.ReadAllText(Path.Combine(client, "desktop-defaults.json")));
        Assert.Equal("terminal", defaults.RootElement.GetProperty("mode").GetString());
        Assert.Equal("https://127.0.0.1:1", defaults.RootElement.GetProperty("serverUrl").GetString());
        Assert.Equal(Fingerprint.ToUpperInvariant(), defaults.RootElement.GetProperty("certificateSha256").GetString());
        Assert.True(defaults.RootElement.GetProperty("paired").GetBoolean());

        // The Desktop's settings.json (ClientSettings, camelCase): serverUrl and certificateSha256.
        Assert.Equal(0, seeded);
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(userData, "Galvotec", "Pos", "settings.json")));
        Assert.Equal("https://127.0.0.1:1", settings.RootElement.GetProperty("serverUrl").GetString());
        Assert.Equal(Fingerprint.ToUpperInvariant(), settings.RootElement.GetProperty("certificateSha256").GetString());
    }

    [Fact]
    public void PairClientRefusesAFingerprintThatIsNotSha256()
    {
        var client = Path.Combine(_dir, "client");

        var (code, output) = Run(null, "pair-client", "--mode", "terminal", "--server-url", "https://127.0.0.1:1",
            "--fingerprint", "ABCD", "--client-dir", client, "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal(1, code);
        Assert.Contains("64 onaltılık", output);
        Assert.False(File.Exists(Path.Combine(client, "desktop-defaults.json")));
    }

    [Fact]
    public void SeedUserKeepsASettingTheUserAlreadyHas()
    {
        var client = Path.Combine(_dir, "client");
        var settings = Path.Combine(_dir, "user", "Galvotec", "Pos", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, """{ "serverUrl": "https://10.0.0.5:5150" }""");
        Run(null, "pair-client", "--mode", "terminal", "--server-url", "http://127.0.0.1:1", "--client-dir", client,
            "--log-dir", Path.Combine(_dir, "logs"));

        var (code, _) = Run(new() { ["XDG_DATA_HOME"] = Path.Combine(_dir, "user") }, "seed-user", "--client-dir", client,
            "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal(0, code);
        Assert.Equal("""{ "serverUrl": "https://10.0.0.5:5150" }""", File.ReadAllText(settings));
    }

    [Fact]
    public async Task WaitHealthSucceedsWhenTheHealthPathAnswers()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            context.Response.StatusCode = path == "/health" ? 200 : 404;
            context.Response.Close();
            return path;
        });

        var (code, output) = Run(null, "wait-health", "--server-url", $"http://127.0.0.1:{port}", "--health-timeout", "20",
            "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal("/health", await served);
        Assert.Equal(0, code);
        Assert.Contains("Sunucu sağlıklı", output);
    }

    [Fact]
    public void WaitHealthTimesOutWithNoServer()
    {
        var (code, output) = Run(null, "wait-health", "--server-url", $"http://127.0.0.1:{FreePort()}", "--health-timeout", "1",
            "--log-dir", Path.Combine(_dir, "logs"));

        Assert.Equal(1, code);
        Assert.Contains("süre aşımına uğradı", output);
    }

    [Fact]
    public void SetAdminPinMarksOnceUnlessForced()
    {
        var env = new Dictionary<string, string> { ["ProgramData"] = _dir };
        var marker = Path.Combine(_dir, "GALVOTEC", "state", "admin-pin.set");

        Assert.Equal(0, Run(env, "set-admin-pin", "--log-dir", Path.Combine(_dir, "logs")).Code);
        File.WriteAllText(marker, "first");
        Assert.Equal(0, Run(env, "set-admin-pin", "--log-dir", Path.Combine(_dir, "logs")).Code);
        Assert.Equal("first", File.ReadAllText(marker));
        Assert.Equal(0, Run(env, "set-admin-pin", "--force", "--log-dir", Path.Combine(_dir, "logs")).Code);
        Assert.NotEqual("first", File.ReadAllText(marker));
    }

    [Fact]
    public void PurgeNeedsYesThenEmptiesTheDataRoot()
    {
        var env = new Dictionary<string, string> { ["ProgramData"] = _dir };
        var root = Path.Combine(_dir, "GALVOTEC");
        Directory.CreateDirectory(Path.Combine(root, "data", "backups"));
        File.WriteAllText(Path.Combine(root, "secrets.bin"), "x");
        var logs = Path.Combine(_dir, "logs");

        Assert.Equal(2, Run(env, "purge", "--log-dir", logs).Code);
        Assert.True(Directory.Exists(Path.Combine(root, "data")));

        Assert.Equal(0, Run(env, "purge", "--yes", "--log-dir", logs).Code);
        Assert.False(Directory.Exists(root));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static (int Code, string Output) Run(Dictionary<string, string>? env, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(SetupOptions).Assembly.Location);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        start.Environment["GALVOTEC_SETUP_ANY_OS"] = "1";
        foreach (var (name, value) in env ?? [])
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
