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
    public void CheckReportsAnUpdateForAnOlderVersionAndNoneForTheSameVersion()
    {
        var dir = Directory.CreateTempSubdirectory("galvotec-check-").FullName;
        try
        {
            var (seed, publicKey) = UpdateEd25519.GenerateKeyPair();
            var now = DateTimeOffset.UtcNow;
            var manifest = Path.Combine(dir, "manifest.json");
            File.WriteAllText(manifest, ManifestSigner.Sign(new UpdatePayload
            {
                Component = "desktop",
                Version = "2.1.0",
                Channel = UpdateFormat.ChannelStable,
                ReleasedAt = now.AddMinutes(-1),
                ExpiresAt = now.AddDays(30),
                Package = new UpdatePackageInfo { FileName = "desktop.zip", Size = 10, Sha256 = new string('a', 64) },
                Files = [new UpdateFileEntry("Galvotec.Pos.Desktop.exe", 4, new string('b', 64))],
            }, "test", seed));
            var ring = new UpdateKeyRing([new KeyValuePair<string, byte[]>("test", publicKey)]);

            Assert.Equal(10, UpdaterCli.Check(new Dictionary<string, string> { ["manifest"] = manifest, ["current"] = "2.0.5" }, ring));
            Assert.Equal(0, UpdaterCli.Check(new Dictionary<string, string> { ["manifest"] = manifest, ["current"] = "2.1.0" }, ring));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
