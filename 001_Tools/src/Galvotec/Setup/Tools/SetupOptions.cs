using System.Globalization;
using System.Text.RegularExpressions;
using Galvotec.Update;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Komut satırı: ilk argüman komut (SetupCommand adının kebap yazımı, ör. configure-server), ardından
/// kullanım metnindeki seçenekler. Bilinmeyen komut/seçenek ya da eksik/geçersiz değer ArgumentException atar.
/// </summary>
public sealed class SetupOptions
{
    public SetupCommand Command { get; private set; }

    public string SqlInstance { get; private set; } = @"localhost\KOD16POS";
    public string Database { get; private set; } = "Kod16Pos";
    public string AppLogin { get; private set; } = "kod16pos_app";

    /// <summary>Windows authentication unless --sql-user selects the SQL login.</summary>
    public bool UseIntegratedSecurity { get; private set; } = true;

    public string? MigrateExe { get; private set; }
    public string? MigrateArgs { get; private set; }
    public bool SkipMigrate { get; private set; }
    public bool StartServiceAfterConfigure { get; private set; } = true;

    /// <summary>Null when not given; its users fall back to https://localhost:5150 themselves.</summary>
    public string? ServerBaseUrl { get; private set; }

    public ClientMode Mode { get; private set; }
    public string? Fingerprint { get; private set; }
    public int HealthTimeoutSeconds { get; private set; } = 120;
    public int StopTimeoutSeconds { get; private set; } = 60;

    public string DataDir { get; private set; } = Path.Combine(Paths.ProgramDataRoot, "data");
    public string SecretsDir { get; private set; } = Path.Combine(Paths.ProgramDataRoot, "secrets");
    public string ClientDir { get; private set; } = Path.Combine(Paths.ProgramDataRoot, "client");
    public string LogDir { get; private set; } = Path.Combine(Paths.ProgramDataRoot, "logs");

    public string ServerExe { get; private set; } = Path.Combine(
        UpdatePaths.DefaultInstallRoot(), UpdatePaths.ComponentFolder("server"), UpdatePaths.ComponentExe("server"));

    /// <summary>0 = chosen from the machine's RAM.</summary>
    public int SqlMaxMemoryMb { get; private set; }

    public bool Force { get; private set; }
    public bool Yes { get; private set; }
    public bool DropDatabase { get; private set; }
    public int WaitSeconds { get; private set; }
    public int? AfterPid { get; private set; }

    /// <summary>Ports of the main cashier's own server (HTTPS and the loopback-only HTTP listener).</summary>
    public int HttpsPort { get; } = 5150;
    public int LoopbackPort { get; } = 5149;

    public static SetupOptions Parse(string[] args)
    {
        var o = new SetupOptions();
        var command = args.Length == 0 ? "" : args[0];
        o.Command = Enum.GetValues<SetupCommand>().Cast<SetupCommand?>()
                        .FirstOrDefault(c => Regex.Replace(c.ToString()!, "(?<!^)([A-Z])", "-$1").ToLowerInvariant() == command)
                    ?? throw new ArgumentException("Bilinmeyen komut: " + command);
        // configure-terminal is the extra-terminal form of pair-client; --mode still wins.
        o.Mode = o.Command == SetupCommand.ConfigureTerminal ? ClientMode.Terminal : ClientMode.Main;

        for (var i = 1; i < args.Length; i++)
        {
            var name = args[i];
            switch (name)
            {
                case "--sql-instance": o.SqlInstance = Value(); break;
                case "--database": o.Database = Value(); break;
                case "--app-login": o.AppLogin = Value(); break;
                case "--sql-user": o.UseIntegratedSecurity = false; break;
                case "--migrate-exe": o.MigrateExe = Value(); break;
                case "--migrate-args": o.MigrateArgs = Value(); break;
                case "--skip-migrate": o.SkipMigrate = true; break;
                case "--no-start": o.StartServiceAfterConfigure = false; break;
                case "--server-url": o.ServerBaseUrl = Value(); break;
                case "--mode":
                    o.Mode = Value() switch
                    {
                        "main" => ClientMode.Main,
                        "terminal" => ClientMode.Terminal,
                        var other => throw new ArgumentException("--mode main ya da terminal olmalı: " + other)
                    };
                    break;
                case "--fingerprint": o.Fingerprint = Value(); break;
                case "--health-timeout": o.HealthTimeoutSeconds = Number(); break;
                case "--timeout": o.StopTimeoutSeconds = Number(); break;
                case "--data-dir": o.DataDir = Value(); break;
                case "--secrets-dir": o.SecretsDir = Value(); break;
                case "--client-dir": o.ClientDir = Value(); break;
                case "--server-exe": o.ServerExe = Value(); break;
                case "--sql-max-mem": o.SqlMaxMemoryMb = Number(); break;
                case "--log-dir": o.LogDir = Value(); break;
                case "--force": o.Force = true; break;
                case "--yes": o.Yes = true; break;
                case "--drop-database": o.DropDatabase = true; break;
                case "--wait": o.WaitSeconds = Number(); break;
                case "--after-pid": o.AfterPid = Number(); break;
                default: throw new ArgumentException("Bilinmeyen seçenek: " + name);
            }

            string Value() => ++i < args.Length ? args[i] : throw new ArgumentException(name + " bir değer ister.");

            int Number() => int.TryParse(Value(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n
                : throw new ArgumentException(name + " negatif olmayan bir tam sayı ister: " + args[i]);
        }

        return o;
    }
}
