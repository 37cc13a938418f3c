using Galvotec.Update;
using Galvotec.Updater;

namespace Galvotec.Tests.Updater;

public sealed class UpdaterCliTests
{
    [Fact]
    public async Task SelfTestRunsAndPasses()
    {
        Assert.Equal(0, await UpdaterCli.RunAsync(["selftest"]));
    }

    [Fact]
    public void CheckAnswersUpdateCurrentOrRejectedForASignedManifest()
    {
        var (seed, publicKey) = UpdateEd25519.GenerateKeyPair();
        var dir = Directory.CreateTempSubdirectory("galvotec-check-").FullName;
        try
        {
            var manifest = Path.Combine(dir, "manifest.json");
            File.WriteAllText(manifest, ManifestSigner.Sign(new UpdatePayload
            {
                Component = UpdateFormat.ComponentServer,
                Version = "1.0.1",
                Channel = UpdateFormat.ChannelStable,
                ReleasedAt = DateTimeOffset.UtcNow.AddMinutes(-1),
                ExpiresAt = DateTimeOffset.UtcNow.AddDays(30),
                Package = new UpdatePackageInfo { FileName = "server.zip", Size = 10, Sha256 = new string('a', 64) },
                Files = [new UpdateFileEntry("Galvotec.Pos.Server.dll", 4, new string('b', 64))],
            }, "test", seed));
            var ring = new UpdateKeyRing([new KeyValuePair<string, byte[]>("test", publicKey)]);
            Dictionary<string, string> For(string current) => new() { ["manifest"] = manifest, ["current"] = current };

            Assert.Equal(10, UpdaterCli.Check(For("1.0.0"), ring));
            Assert.Equal(0, UpdaterCli.Check(For("1.0.1"), ring));
            Assert.Equal(1, UpdaterCli.Check(For("1.0.0"), UpdateKeyRing.Production()));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
