using System.Text.Json;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// The fiscal settings in force. The saved record (IntegrationSetting <see cref="SettingKey"/>)
/// wins over the "Fiscal" configuration; applying a record builds the matching device and swaps
/// it into the <see cref="SwitchableFiscalDevice"/> every caller holds. A trial licence always
/// runs the simulator.
/// </summary>
public sealed class FiscalRuntime
{
    public const string SettingKey = "fiscal.settings";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly FiscalOptions _options;
    private readonly IFiscalDevice _device;
    private readonly IntegrationSecrets _secrets;
    private readonly Func<FiscalOptions, IFiscalDevice> _createDevice;
    private readonly ILogger<FiscalRuntime> _logger;
    private readonly Func<bool> _isTrial;
    private readonly Func<bool> _linkClosed;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private volatile FiscalSettingsRecord? _record;
    private string? _appliedJson;

    public FiscalRuntime(FiscalOptions options, IFiscalDevice device, IntegrationSecrets secrets,
        Func<FiscalOptions, IFiscalDevice> createDevice, ILogger<FiscalRuntime> logger,
        Func<bool> isTrial, Func<bool> linkClosed)
    {
        _options = options;
        _device = device;
        _secrets = secrets;
        _createDevice = createDevice;
        _logger = logger;
        _isTrial = isTrial;
        _linkClosed = linkClosed;
    }

    /// <summary>The saved record; null while only configuration applies.</summary>
    public FiscalSettingsRecord? Record => _record;

    /// <summary>The saved mode, or the configured one: the simulator vendor means training.</summary>
    public FiscalMode Mode => _record?.Mode ?? DefaultMode;

    /// <summary>
    /// The mode sales actually run under: a trial always trains on the simulator, and a closed
    /// fiscal link leaves device mode without its device.
    /// </summary>
    public FiscalMode EffectiveMode => _isTrial() ? FiscalMode.Training
        : Mode == FiscalMode.Device && _linkClosed() ? FiscalMode.NoDevice
        : Mode;

    /// <summary>Where the settings in force come from.</summary>
    public string Source => _record is null ? "configuration" : "database";

    public DateTimeOffset? UpdatedAt { get; private set; }
    public string? UpdatedBy { get; private set; }

    /// <summary>Whether the operator chose the simulator (training mode).</summary>
    public bool SimulatorAllowedByChoice => EffectiveMode == FiscalMode.Training;

    /// <summary>Receipt numbers of the simulator carry the simulator prefix; real ones none.</summary>
    public string ReceiptPrefix(bool isSimulator) => isSimulator ? FiscalServiceStrings.Prefix : string.Empty;

    private FiscalMode DefaultMode => _options.Vendor == FiscalVendor.Simulator ? FiscalMode.Training : FiscalMode.Device;

    /// <summary>The settings in force: the saved record, or one built from configuration.</summary>
    public FiscalSettingsRecord CurrentRecord() => _record ?? new FiscalSettingsRecord
    {
        Mode = DefaultMode,
        Vendor = _options.Vendor,
        Link = _options.Connection.Kind,
        PortName = _options.Connection.PortName,
        BaudRate = _options.Connection.BaudRate,
        Host = _options.Connection.Host,
        Port = _options.Connection.Port,
        Departments = _options.Departments,
        RequireCashierLogin = _options.RequireCashierLogin,
        Extra = new Dictionary<string, string>(_options.Connection.Extra),
    };

    /// <summary>Reads the saved record and applies it when it changed.</summary>
    public async Task RefreshAsync(PosDbContext db, CancellationToken ct)
    {
        var row = await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        await ApplyAsync(row?.ValueJson, row?.UpdatedAt, row?.UpdatedBy);
    }

    /// <summary>Saves the record and puts it into force at once.</summary>
    public async Task SaveAsync(PosDbContext db, FiscalSettingsRecord record, string by, DateTimeOffset now, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(record, Json);
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        else
            row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
        await ApplyAsync(json, now, by);
    }

    private async Task ApplyAsync(string? json, DateTimeOffset? at, string? by)
    {
        await _gate.WaitAsync();
        try
        {
            if (json == _appliedJson) return;
            _record = json is null ? null : JsonSerializer.Deserialize<FiscalSettingsRecord>(json, Json);
            _appliedJson = json;
            UpdatedAt = at;
            UpdatedBy = by;
            if (_device is not SwitchableFiscalDevice switchable) return;
            var next = _createDevice(OptionsFor(CurrentRecord()));
            var previous = switchable.Swap(next);
            _logger.LogInformation("Fiscal device switched to {Vendor} ({Mode})", next.Info.Vendor, EffectiveMode);
            await previous.DisposeAsync();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The device options of <paramref name="record"/>: training (and any trial) runs the
    /// simulator; the vendor's secret keys come from <see cref="IntegrationSecrets"/>.
    /// </summary>
    private FiscalOptions OptionsFor(FiscalSettingsRecord record)
    {
        var simulator = record.Mode == FiscalMode.Training || _isTrial();
        var extra = new Dictionary<string, string>(record.Extra, StringComparer.OrdinalIgnoreCase);
        foreach (var key in VendorOptions.FirstOrDefault(v => v.Vendor == record.Vendor.ToString())?.SecretKeys ?? [])
            if (_secrets.Get(SecretName(key)) is { } secret) extra[key] = secret;
        return new FiscalOptions
        {
            Vendor = simulator ? FiscalVendor.Simulator : record.Vendor,
            DeviceId = _options.DeviceId,
            Connection = new FiscalConnectionOptions
            {
                Kind = record.Link,
                PortName = record.PortName,
                BaudRate = record.BaudRate,
                Host = record.Host,
                Port = record.Port,
                PairingStorePath = _options.Connection.PairingStorePath,
                Extra = extra,
            },
            Timeouts = _options.Timeouts,
            Retry = _options.Retry,
            Departments = record.Departments,
            RequireCashierLogin = record.RequireCashierLogin,
            JournalPath = _options.JournalPath,
            Simulator = _options.Simulator,
        };
    }

    /// <summary>The secret store name of a vendor's secret setting.</summary>
    public static string SecretName(string key) => "fiscal." + key;

    /// <summary>Polls <paramref name="done"/> until it holds or <paramref name="wait"/> passes.</summary>
    public async Task<bool> WaitForAsync(TimeSpan wait, Func<bool> done, CancellationToken ct)
    {
        var until = DateTimeOffset.UtcNow + wait;
        while (!done())
        {
            if (DateTimeOffset.UtcNow >= until) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(100), ct);
        }
        return true;
    }

    /// <summary>A vendor as the settings page offers it, with the setting keys it stores.</summary>
    public sealed record VendorDescriptor(
        string Vendor, string Name, bool Supported, string SupportText, IReadOnlyList<FiscalLink> Links,
        int? DefaultPort, string Guide, IReadOnlyList<string> SettingKeys, IReadOnlyList<string> SecretKeys)
    {
        public bool UsesHostPort => Links.Contains(FiscalLink.Tcp);

        public FiscalVendorOptionDto ToDto() => new(Vendor, Name, Supported, SupportText, Links, DefaultPort, Guide);
    }

    /// <summary>The vendors that have an adapter; Hugin has none.</summary>
    public static IReadOnlyList<VendorDescriptor> VendorOptions { get; } =
    [
        new(nameof(FiscalVendor.Simulator), "Simülatör (eğitim)", true, "Cihazsız eğitim ve deneme.", [], null,
            "Fişler SIM- önekiyle kesilir, mali değeri yoktur.", [], []),
        new(nameof(FiscalVendor.Pavo), "Pavo", true, "Pavo Android ÖKC, yerel ağ üzerinden.", [FiscalLink.Tcp], Galvotec.Pos.Fiscal.Vendors.Pavo.PavoProtocol.SecurePort,
            "Cihazın IP adresini ve eşleme portunu girin; ilk bağlantıda cihazda eşleme onayı istenir.",
            ["Pavo.SerialNo", "Pavo.BankEodWithZ", "Pavo.SplitReceipts", "Pavo.ReceiptWidth"], []),
        new(nameof(FiscalVendor.Beko), "Beko", false, "Üretici GMP kiti gerekir.", [FiscalLink.Serial, FiscalLink.UsbCom], null,
            "Üretici kiti kurulduktan sonra seri portu seçin.", [], []),
        new(nameof(FiscalVendor.Ingenico), "Ingenico", false, "Üretici GMP kiti gerekir.", [FiscalLink.Serial, FiscalLink.UsbCom], null,
            "Üretici kiti kurulduktan sonra seri portu seçin.", [], []),
        new(nameof(FiscalVendor.Profilo), "Profilo", false, "Üretici GMP kiti gerekir.", [FiscalLink.Serial, FiscalLink.UsbCom], null,
            "Üretici kiti kurulduktan sonra seri portu seçin.", [], []),
        new(nameof(FiscalVendor.Token), "Token", true, "Token Integration Hub veya Token X Connect bulutu.",
            [FiscalLink.UsbCom, FiscalLink.Cloud], null,
            "Bulut bağlantısında Token'ın verdiği adresleri ve istemci kimliğini girin.",
            [Galvotec.Pos.Fiscal.Vendors.Token.TokenCloudFiscalAdapter.AuthUrlKey,
             Galvotec.Pos.Fiscal.Vendors.Token.TokenCloudFiscalAdapter.BasketUrlKey,
             Galvotec.Pos.Fiscal.Vendors.Token.TokenCloudFiscalAdapter.TerminalIdKey,
             Galvotec.Pos.Fiscal.Vendors.Token.TokenCloudFiscalAdapter.ClientIdKey],
            [Galvotec.Pos.Fiscal.Vendors.Token.TokenCloudFiscalAdapter.ClientSecretKey]),
    ];

    /// <summary>Why <paramref name="vendor"/> cannot be chosen under <paramref name="mode"/>; null when it can.</summary>
    public static string? ValidateVendorCore(VendorDescriptor vendor, FiscalMode mode, ServerLicense license)
    {
        if (!vendor.Supported) return vendor.SupportText;
        var isSimulator = vendor.Vendor == nameof(FiscalVendor.Simulator);
        if (isSimulator && mode == FiscalMode.Device)
            return "Yazarkasa modunda simülatör seçilemez; gerçek bir yazarkasa seçin.";
        if (!isSimulator && !license.Has(LicenseModule.FiscalDevice))
            return ModuleCatalog.DisplayName(LicenseModule.FiscalDevice) + FiscalServiceStrings.NotInLicense;
        return null;
    }

    /// <summary>Why the department list cannot be used under <paramref name="mode"/>; null when it can.</summary>
    public static string? ValidateDepartmentMappings(IReadOnlyList<DepartmentMapping> departments, FiscalMode mode)
    {
        if (mode != FiscalMode.Device) return null;
        try
        {
            FiscalDeviceFactory.Validate(new FiscalOptions { Departments = departments.ToList() });
            return null;
        }
        catch (FiscalException ex) { return ex.Message; }
    }

    /// <summary>The vendor of a settings request; an unknown name reads as the simulator.</summary>
    public static FiscalVendor ParseVendor(string? vendor)
        => Enum.TryParse<FiscalVendor>(vendor, ignoreCase: true, out var v) && Enum.IsDefined(v) ? v : FiscalVendor.Simulator;
}
