using Galvotec.Pos.Server.Infrastructure;

namespace Galvotec.Pos.Contracts.Naming;

/// <summary>
/// Names the server start reads (configuration sections and keys), writes to disk (folders, log
/// files) and answers on (routes, media types).
/// </summary>
public static class WireNames
{
    /// <summary>Backup folder under the data directory.</summary>
    public const string BackupsDir = "backups";

    public static class Host
    {
        /// <summary>The Windows service name the setup tools install and the updater stops.</summary>
        public const string ServiceName = Galvotec.Update.UpdaterScheduledTask.ServiceName;

        public const string ConfigSection = PosServerOptions.Section;
        public const string DatabaseSection = DatabaseOptions.Section;
        public const string SecuritySection = SecurityOptions.Section;
        public const string PairingSection = "Pairing";
        public const string Fiscal = "Fiscal";
        public const string Delivery = "Delivery";
        public const string Loyalty = "Loyalty";
        /// <summary>Optional folders for the waiter (garson) and till (kasa) web apps.</summary>
        public const string GarsonWebRootKey = "GarsonWeb:Root";
        public const string KasaWebRootKey = "KasaWeb:Root";

        public const string DemoRestaurantName = Galvotec.Pos.Data.Seed.DbSeeder.DemoRestaurantName;

        public const string Logs = "logs";
        /// <summary>Serilog puts the date before the extension of a daily rolled file.</summary>
        public const string ServerLogFile = "server-.log";
        public const string LogOutputTemplate =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";
        public const string ConsoleOutputTemplate =
            "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

        /// <summary>Health check names.</summary>
        public const string Database = "database";
        public const string FiscalCheck = "fiscal";
        public const string Backup = "backup";

        public const string HealthReady = Galvotec.Pos.Contracts.PosApi.Routes.Health;
        public const string Hubs = Galvotec.Pos.Contracts.Realtime.PosHubRoutes.Hub;
        public const string JsonMedia = "application/json";
        public const string ProblemJsonMedia = "application/problem+json";
    }
}
