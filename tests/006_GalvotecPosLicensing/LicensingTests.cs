using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Evaluation;
using Galvotec.Pos.Licensing.Hardware;
using Galvotec.Pos.Licensing.Storage;
using Galvotec.Stubs.LicenseCloud;

namespace Galvotec.Tests.Licensing;

public sealed class LicensingTests : IDisposable
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private readonly string _dir = Directory.CreateTempSubdirectory("galvotec-lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Without_a_licence_this_build_trusts_the_guard_refuses()
    {
        var machine = Machine("A");
        var manager = Manager(machine);
        Assert.Equal(LicenseState.NotActivated, manager.GetStatus().State);

        // Signed with a key this build does not trust.
        new FileLicenseStore(_dir).Save(SignedDocument.Create(LicensePayload.DocumentKind, "test",
            Ed25519Crypto.GenerateKeyPair().privateSeed, Payload(machine, Now.AddDays(200), LicenseModule.Tables)));
        var status = manager.GetStatus();
        Assert.Equal(LicenseState.Invalid, status.State);
        Assert.False(status.IsOperational);

        var denied = Assert.Throws<LicenseDeniedException>(() => new LicenseGuard(manager.Snapshot).Require(LicenseModule.Tables));
        Assert.Equal(LicenseState.Invalid, denied.State);
    }

    [Fact]
    public void Hardware_binding_survives_one_replaced_part_but_not_another_machine()
    {
        var licensed = HardwareFingerprint.Compute(Machine("A")).Components;
        var newDisk = HardwareFingerprint.Compute(Machine("A") with { SystemDiskSerial = "DISKNEW0001" }).Components;

        Assert.True(FingerprintMatcher.Match(licensed, newDisk, HardwareFingerprint.DefaultMinMatch).IsMatch);
        Assert.False(FingerprintMatcher.Match(licensed, HardwareFingerprint.Compute(Machine("B")).Components,
            HardwareFingerprint.DefaultMinMatch).IsMatch);
    }

    [Fact]
    public void Expired_subscription_moves_to_grace_then_locks()
    {
        var licence = Payload(Machine("A"), Now.AddDays(10), LicenseModule.Tables);

        Assert.Equal(LicenseTermOutcome.SubscriptionGrace, LicenseTermPolicy.Evaluate(licence, Now.AddDays(11)).Outcome);
        Assert.Equal(LicenseTermOutcome.SubscriptionExpired, LicenseTermPolicy.Evaluate(licence, Now.AddDays(14)).Outcome);
    }

    [Fact]
    public async Task Trial_signup_against_the_cloud_stand_in_is_refused()
    {
        using var cloud = new LicenseCloudStandIn(FreePort());
        cloud.Start();
        var manager = Manager(Machine("A"), cloud.BaseAddress);

        var result = await manager.StartTrialAsync(new TrialSignup
        {
            ChallengeId = Guid.NewGuid(),
            Code = "123456",
            FullName = "Ada Yılmaz",
            BusinessName = "Köşe Lokanta",
            Phone = "05550000000",
            KvkkAccepted = true,
            IdempotencyKey = "trial-test-1",
        });

        Assert.False(result.Success);
        Assert.Equal(LicenseCloudStandIn.TrialRefusal, result.ErrorCode);
        Assert.False(result.IsNetworkError);
        Assert.True(manager.CanStartTrial);
    }

    [Fact]
    public async Task Unreachable_trial_cloud_is_reported_as_a_network_error()
    {
        Uri gone;
        using (var cloud = new LicenseCloudStandIn(FreePort()))
        {
            gone = cloud.BaseAddress;
        }

        var otp = await Manager(Machine("A"), gone).SendTrialOtpAsync("05550000000");

        Assert.False(otp.Success);
        Assert.True(otp.IsNetworkError);
    }

    [Fact]
    public void Secure_state_store_round_trips_and_detects_tampering()
    {
        var store = new FileSecureStateStore(_dir, new PlainProtector(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var saved = new SecureState
        {
            LicenseId = Guid.NewGuid(),
            LastSeenUtc = Now,
            MaxIssuedAt = Now.AddHours(-1),
            Counter = 7,
            GrantedLeaseUntil = Now.AddDays(30),
            UsedOfflineNonces = ["NONCE1", "NONCE2"],
        };

        store.Save(saved);
        Assert.Equivalent(saved, store.Load(out var corrupt));
        Assert.False(corrupt);

        var path = Path.Combine(_dir, FileSecureStateStore.FileName);
        var bytes = File.ReadAllBytes(path);
        bytes[^2] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(store.Load(out corrupt));
        Assert.True(corrupt);
    }

    private static HardwareInfo Machine(string name) => new()
    {
        BoardSerial = $"BOARD{name}1234",
        CpuId = $"CPU{name}5678",
        SystemDiskSerial = $"DISK{name}9012",
        BiosSerial = $"BIOS{name}3456",
    };

    private LicenseManager Manager(HardwareInfo machine, Uri? cloud = null) => new(
        new LicenseManagerOptions(),
        new FileLicenseStore(_dir),
        new FileSecureStateStore(_dir, new PlainProtector(), Convert.ToBase64String(new byte[32])),
        new WindowsDeviceKeyStore(Path.Combine(_dir, "device.key"), new PlainProtector(), "pos", interactiveEnroll: true),
        new FixedHardware(machine),
        cloudClient: cloud is null ? null : new HttpLicenseCloudClient(new HttpClient { BaseAddress = cloud }),
        trialClient: cloud is null ? null : new HttpTrialCloudClient(new HttpClient { BaseAddress = cloud }));

    private static LicensePayload Payload(HardwareInfo boundTo, DateTime expiresAt, params LicenseModule[] modules) => new()
    {
        LicenseId = Guid.NewGuid(),
        DeviceId = Guid.NewGuid(),
        Serial = "GLV-0001",
        Type = LicenseType.Subscription,
        Modules = modules,
        ValidFrom = Now.AddDays(-1),
        IssuedAt = Now.AddHours(-1),
        RefreshAfter = Now.AddDays(20),
        ExpiresAt = expiresAt,
        LeaseExpiresAt = expiresAt.AddDays(30),
        Hardware = new HardwareBinding { Components = HardwareFingerprint.Compute(boundTo).Components },
    };

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

file sealed class FixedHardware(HardwareInfo info) : IHardwareInfoSource
{
    public HardwareInfo Read() => info;
}

/// <summary>Leaves data as is, so only the store's own tag guards it (DPAPI is Windows-only).</summary>
file sealed class PlainProtector : ISecretProtector
{
    public string Name => "plain";
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] protectedData) => protectedData;
}
