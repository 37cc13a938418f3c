#pragma warning disable CA1416 // The Windows service control is only constructed; client updates never call it.
using Galvotec.Update;

namespace Galvotec.Tests.Update;

/// <summary>Desktop 1.0.0 installed under a temp install root; releases of 1.0.1 signed with a fresh key.</summary>
public sealed class ApplyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galvotec-apply-").FullName;
    private readonly (byte[] PrivateSeed, byte[] PublicKey) _key = UpdateEd25519.GenerateKeyPair();
    private readonly MemoryUpdateLog _log = new();
    private readonly UpdatePaths _paths;

    public ApplyTests()
    {
        _paths = new UpdatePaths { InstallRoot = Path.Combine(_dir, "root"), ProgramDataRoot = Path.Combine(_dir, "data") };
        WriteDesktop(_paths.ComponentDirectory("desktop"), "1.0.0");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private UpdateKeyRing Ring => new([new KeyValuePair<string, byte[]>("test", _key.PublicKey)]);

    private static void WriteDesktop(string dir, string version)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Galvotec.Pos.Desktop.exe"), "desktop " + version);
        File.WriteAllText(Path.Combine(dir, UpdatePaths.VersionMarkerFile), version);
    }

    /// <summary>A signed full package of desktop 1.0.1 in <paramref name="dir"/>: manifest.json and the zip.</summary>
    private (string Manifest, string Package) Release(string dir)
    {
        var tree = Path.Combine(_dir, "tree");
        WriteDesktop(tree, "1.0.1");
        var zip = Path.Combine(dir, "desktop-1.0.1.zip");
        var files = PackageBuilder.BuildFull(tree, zip);
        var now = DateTimeOffset.UtcNow;
        var manifest = Path.Combine(dir, "manifest.json");
        File.WriteAllText(manifest, ManifestSigner.Sign(new UpdatePayload
        {
            Component = "desktop",
            Version = "1.0.1",
            Channel = UpdateFormat.ChannelStable,
            ReleasedAt = now.AddMinutes(-1),
            ExpiresAt = now.AddDays(30),
            Package = new UpdatePackageInfo { FileName = Path.GetFileName(zip), Size = new FileInfo(zip).Length, Sha256 = Hex.Sha256File(zip) },
            Files = files,
        }, "test", _key.PrivateSeed));
        return (manifest, zip);
    }

    private UpdateApplier Applier(bool requireAuthenticode = false)
    {
        var processes = new ProcessInspector();
        var database = new ServerProgramDatabaseTool(_log);
        return new UpdateApplier(_paths, Ring, new WindowsServiceControl(processes, "Galvotec.Pos.Server.exe"), processes, database,
            new ServerHealthProbe(ServerHealthProbe.LocalServer), new WindowsAuthenticodeVerifier(),
            new ApplierOptions { RequireAuthenticode = requireAuthenticode }, _log, new DirectorySwapper(_log, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task PackageIsStagedAndAppliedAndTheSwapCanBeRolledBack()
    {
        var (manifest, package) = Release(Directory.CreateDirectory(Path.Combine(_dir, "release")).FullName);

        var result = await Applier().ApplyClientAsync("desktop", manifest, package, null);

        Assert.Equal(UpdateOutcome.Installed, result.Outcome);
        Assert.Equal("1.0.1", _paths.InstalledVersion("desktop"));
        Assert.False(Directory.Exists(_paths.NewDirectory("desktop")));
        Assert.Equal("1.0.1", JsonFile.Read<InstalledState>(_paths.InstalledFile)!.Components["desktop"].HighestSeen);

        new DirectorySwapper(_log).Revert(_paths.ComponentDirectory("desktop"), _paths.PreviousDirectory("desktop"));

        Assert.Equal("1.0.0", _paths.InstalledVersion("desktop"));
        Assert.False(Directory.Exists(_paths.PreviousDirectory("desktop")));
    }

    [Fact]
    public async Task RunAppliesTheStagedPackageReportsItAndClearsTheStage()
    {
        var staged = Directory.CreateDirectory(_paths.StagedDirectory("desktop", "1.0.1")).FullName;
        Release(staged);
        var runner = new UpdateRunner(_paths, Applier(), Ring, _log, null!, guard: new NoInstallFolderGuard());

        var results = await runner.RunAsync();

        Assert.Equal(UpdateOutcome.Installed, Assert.Single(results).Outcome);
        Assert.Equal("1.0.1", _paths.InstalledVersion("desktop"));
        Assert.False(Directory.Exists(staged));
        Assert.Single(Directory.GetFiles(_paths.ResultsDirectory));
    }

    [Fact]
    public async Task UnsignedProgramFileIsRejectedWhenAuthenticodeIsRequired()
    {
        var (manifest, package) = Release(Directory.CreateDirectory(Path.Combine(_dir, "release")).FullName);

        var result = await Applier(requireAuthenticode: true).ApplyClientAsync("desktop", manifest, package, null);

        Assert.Equal((UpdateOutcome.Rejected, "authenticode"), (result.Outcome, result.Code));
        Assert.Equal("1.0.0", _paths.InstalledVersion("desktop"));
        Assert.False(Directory.Exists(_paths.NewDirectory("desktop")));
    }

    [Fact]
    public async Task RecoveryPutsThePreviousVersionBackAfterAnInterruptedSwap()
    {
        // The process stopped after the current folder moved aside and before the staged one moved in.
        Directory.Move(_paths.ComponentDirectory("desktop"), _paths.PreviousDirectory("desktop"));
        var applier = Applier();
        JsonFile.Write(_paths.JournalFile("desktop"), new ApplyJournal
        {
            Component = "desktop", FromVersion = "1.0.0", ToVersion = "1.0.1", Phase = ApplyPhase.Prepared,
        });

        await applier.RecoverAsync();

        Assert.Equal("1.0.0", _paths.InstalledVersion("desktop"));
        Assert.Equal(ApplyPhase.RolledBack, JsonFile.Read<ApplyJournal>(_paths.JournalFile("desktop"))!.Phase);
    }

    [Fact]
    public async Task DatabaseRequestThatTheServerProgramCannotRunEndsWithAFailedResult()
    {
        var id = Guid.NewGuid();
        JsonFile.Write(DatabaseRequestFiles.Request(_paths), new DatabaseRequest
        {
            Id = id, Operation = DatabaseRequest.Replace, BackupFile = "restore-" + new string('0', 32) + ".bak",
            Database = "Kod16Pos", CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
        });

        var handled = await new DatabaseRequestHandler(_paths, new ServerProgramDatabaseTool(_log), _log).HandleAsync();

        var result = JsonFile.Read<DatabaseRequestResult>(DatabaseRequestFiles.Result(_paths))!;
        Assert.True(handled);
        Assert.Equal((id, false, "failed"), (result.Id, result.Ok, result.Code));
        Assert.False(File.Exists(DatabaseRequestFiles.Claimed(_paths)));
    }
}
