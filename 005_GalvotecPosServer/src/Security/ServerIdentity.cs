namespace Galvotec.Pos.Server.Security;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Hub'ın kalıcı kimliği ve LAN adresleri.
///
/// Kimlik ayarlar tablosunda tutulur; bir kez üretildikten sonra hep aynısı döner.
/// </summary>
public static class ServerIdentity
{
    public const string SettingKey = "system.server-id";

    /// <summary>Kimliği (yoksa üretip) döner; ikinci çağrı her zaman aynısını verir.</summary>
    public static async Task<Guid> EnsureAsync(PosDbContext db, CancellationToken ct = default)
    {
        // Check then insert is not atomic. Two concurrent first calls can each add a row with
        // different ids.
        if (await GetAsync(db, ct) is { } existing)
        {
            return existing;
        }

        var id = Guid.NewGuid();
        db.IntegrationSettings.Add(new IntegrationSetting(
            SettingKey, JsonSerializer.Serialize(id), DateTimeOffset.UtcNow, DatabaseOwnership.Current));
        await db.SaveChangesAsync(ct);
        return id;
    }

    public static async Task<Guid?> GetAsync(PosDbContext db, CancellationToken ct = default)
    {
        var setting = await db.IntegrationSettings.AsNoTracking()
            .FirstOrDefaultAsync(setting => setting.Key == SettingKey, ct);
        if (setting is null)
        {
            return null;
        }

        try
        {
            // A stored value that is not a valid Guid JSON string yields null instead of throwing.
            // EnsureAsync would then try to add another row under the same key.
            return JsonSerializer.Deserialize<Guid>(setting.ValueJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Cihazlara bildirilecek HTTPS adresleri (HTTPS kapalıysa boş).</summary>
    public static IReadOnlyList<string> LanUrls(SecurityOptions security)
    {
        if (!security.Https.Enabled)
        {
            return [];
        }

        // The order follows LanAddresses, so gateway interfaces come first in the advertised list.
        return LanAddresses()
            .Select(address => $"https://{address}:{security.Https.Port}")
            .ToList();
    }

    /// <summary>
    /// Çalışan, sanal olmayan arayüzlerin özel IPv4 adresleri; varsayılan ağ
    /// geçidi olan arayüzlerin adresleri önce gelir.
    /// </summary>
    public static IReadOnlyList<IPAddress> LanAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType is not NetworkInterfaceType.Ppp
                        and not NetworkInterfaceType.Loopback
                        and not NetworkInterfaceType.Tunnel)
                .Where(nic => !VirtualNameHints.Any(h => nic.Name.Contains(h, StringComparison.OrdinalIgnoreCase)
                    || nic.Description.Contains(h, StringComparison.OrdinalIgnoreCase)))
                .Select(nic => (Properties: nic.GetIPProperties(), Nic: nic))
                .OrderByDescending(x => x.Properties.GatewayAddresses.Any(
                    g => g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(x => x.Properties.UnicastAddresses.Select(a => a.Address))
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                    && NetworkAccess.IsPrivate(address)
                    && !IPAddress.IsLoopback(address))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    /// <summary>Adında ya da açıklamasında bunlardan biri geçen arayüzler (sanal, VPN) atlanır.</summary>
    private static readonly string[] VirtualNameHints =
    [
        "vmware", "virtualbox", "vbox", "hyper-v", "hyperv", "wsl", "vethernet",
        "docker", "vpn", "tailscale", "hamachi", "zerotier", "wintun", "nordlynx"
    ];
}

/// <summary>The machine that writes this server's identity into the database.</summary>
public static class DatabaseOwnership
{
    public static string Current => Environment.MachineName;
}
