using System.Text.Json;
using Galvotec.Update;

namespace Galvotec.Tests.Update;

public sealed class ManifestTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly (byte[] PrivateSeed, byte[] PublicKey) _key = UpdateEd25519.GenerateKeyPair();

    private UpdateKeyRing Ring => new([new KeyValuePair<string, byte[]>("test", _key.PublicKey)]);

    private static UpdatePayload Payload(string path = "Galvotec.Pos.Desktop.exe") => new()
    {
        Component = UpdateFormat.ComponentDesktop,
        Version = "1.0.1",
        Channel = UpdateFormat.ChannelStable,
        ReleasedAt = Now.AddMinutes(-1),
        ExpiresAt = Now.AddDays(30),
        Package = new UpdatePackageInfo { FileName = "desktop.zip", Size = 10, Sha256 = new string('a', 64) },
        Files = [new UpdateFileEntry(path, 4, new string('b', 64))],
    };

    private static string Code(Action verify) => Assert.Throws<UpdateRejectedException>(verify).Code;

    [Fact]
    public void ManifestSignedWithAFreshKeyVerifies()
    {
        var json = ManifestSigner.Sign(Payload(), "test", _key.PrivateSeed);

        var verified = ManifestVerifier.Verify(json, Ring,
            new ManifestVerifyOptions { Component = "desktop", CurrentVersion = "1.0.0", RequireNewer = true });

        Assert.Equal("1.0.1", verified.Payload.Version);
        Assert.True(verified.IsFiles);
    }

    [Fact]
    public void ChangedByteAndExpiredManifestAreRefused()
    {
        var json = ManifestSigner.Sign(Payload(), "test", _key.PrivateSeed);
        var envelope = JsonSerializer.Deserialize<UpdateManifest>(json)!;
        var payload = B64Url.Decode(envelope.Payload);
        payload[payload.Length / 2] ^= 0x01;
        var changed = JsonSerializer.Serialize(envelope with { Payload = B64Url.Encode(payload) });

        Assert.Equal("bad_signature", Code(() => ManifestVerifier.Verify(changed, Ring)));
        Assert.Equal("expired", Code(() => ManifestVerifier.Verify(json, Ring, new ManifestVerifyOptions { Now = Now.AddDays(31) })));
    }

    [Fact]
    public void SignedPathThatLeavesTheInstallFolderIsRefused()
    {
        // Signed past ManifestSigner's own check, so it is the verifier's path rule that refuses it.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Payload("../Server/Galvotec.Pos.Server.dll"), UpdateFormat.Json);
        var json = JsonSerializer.Serialize(new UpdateManifest(UpdateFormat.Format, "test", B64Url.Encode(bytes),
            B64Url.Encode(UpdateEd25519.Sign(_key.PrivateSeed, bytes))));

        Assert.Equal("bad_files", Code(() => ManifestVerifier.Verify(json, Ring)));
        Assert.Equal("bad_files", Code(() => ManifestSigner.Sign(Payload("Updater/../../x.dll"), "test", _key.PrivateSeed)));
    }
}
