using Galvotec.Update;

namespace Galvotec.Tests.Update;

/// <summary>
/// Updater 1.0 installed in Tools\Updater; Setup Tools carries a new one in Tools\SetupTools\Updater and
/// its saved manifest, signed with a fresh key, lists the carried files.
/// </summary>
public sealed class UpdaterSelfUpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galvotec-selfupdate-").FullName;
    private readonly UpdatePaths _paths;
    private readonly UpdaterSelfUpdateOptions _options;

    public UpdaterSelfUpdateTests()
    {
        _paths = new UpdatePaths { InstallRoot = Path.Combine(_dir, "root"), ProgramDataRoot = Path.Combine(_dir, "data") };
        var root = _paths.InstallRoot;
        Write(UpdaterSelfUpdate.TargetDirectory(root), "Galvotec.Updater.exe", "updater 1.0");
        Write(UpdaterSelfUpdate.PayloadDirectory(root), "Galvotec.Updater.exe", "updater 1.1");
        Write(UpdaterSelfUpdate.PayloadDirectory(root), "Galvotec.Update.dll", "update 1.1");
        var setupTools = _paths.ComponentDirectory("setup-tools");
        Write(setupTools, "Galvotec.Setup.Tools.exe", "tools 1.1");

        var (seed, publicKey) = UpdateEd25519.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow;
        Write(_paths.SystemStateDirectory, Path.GetFileName(_paths.SavedManifestFile("setup-tools")), ManifestSigner.Sign(new UpdatePayload
        {
            Component = "setup-tools",
            Version = "1.1.0",
            Channel = UpdateFormat.ChannelStable,
            ReleasedAt = now.AddDays(-1),
            ExpiresAt = now.AddDays(30),
            Package = new UpdatePackageInfo { FileName = "setup-tools.zip", Size = 10, Sha256 = new string('a', 64) },
            Files = FileTree.Scan(setupTools),
        }, "test", seed));
        _options = new UpdaterSelfUpdateOptions
        {
            Ring = new UpdateKeyRing([new KeyValuePair<string, byte[]>("test", publicKey)]),
            Guard = new NoInstallFolderGuard(),
            RetryInterval = TimeSpan.Zero,
        };
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static void Write(string dir, string name, string text)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, name), text);
    }

    private string Updater(string name = "Galvotec.Updater.exe") =>
        File.ReadAllText(Path.Combine(UpdaterSelfUpdate.TargetDirectory(_paths.InstallRoot), name));

    [Fact]
    public void CarriedUpdaterIsStagedThenSwitchedIn()
    {
        var staged = UpdaterSelfUpdate.Stage(_paths, _options);

        Assert.Equal((UpdaterSelfUpdateOutcome.Staged, "1.1.0"), (staged.Outcome, staged.ToVersion));
        Assert.Equal("updater 1.0", Updater());

        var recovered = UpdaterSelfUpdate.Recover(_paths, _options, TimeSpan.Zero);

        Assert.Equal(UpdaterRecoveryOutcome.Completed, recovered.Outcome);
        Assert.Equal(("updater 1.1", "update 1.1"), (Updater(), Updater("Galvotec.Update.dll")));
        Assert.False(Directory.Exists(UpdaterSelfUpdate.NewDirectory(_paths.InstallRoot)));
        Assert.False(Directory.Exists(UpdaterSelfUpdate.OldDirectory(_paths.InstallRoot)));
        Assert.False(File.Exists(UpdaterSelfUpdate.JournalFile(_paths)));
        Assert.Equal(UpdaterSelfUpdateOutcome.Current, UpdaterSelfUpdate.Stage(_paths, _options).Outcome);
    }

    [Fact]
    public void SwitchThatIsNotAllowedYetWaitsForTheNextRun()
    {
        UpdaterSelfUpdate.Stage(_paths, _options);

        var recovered = UpdaterSelfUpdate.Recover(_paths, new UpdaterSelfUpdateOptions
        {
            Ring = _options.Ring, Guard = _options.Guard, BeforeSwitch = () => false, RetryInterval = TimeSpan.Zero,
        }, TimeSpan.Zero);

        Assert.Equal(UpdaterRecoveryOutcome.Deferred, recovered.Outcome);
        Assert.Equal("updater 1.0", Updater());
        Assert.True(File.Exists(UpdaterSelfUpdate.JournalFile(_paths)));
    }

    [Fact]
    public void InterruptedSwitchWithoutTheNewCopyIsRolledBack()
    {
        UpdaterSelfUpdate.Stage(_paths, _options);
        var root = _paths.InstallRoot;
        var journal = JsonFile.Read<UpdaterSwapJournal>(UpdaterSelfUpdate.JournalFile(_paths))!;
        // Stopped after the installed updater moved to Updater.old; the new copy is gone as well.
        JsonFile.Write(UpdaterSelfUpdate.JournalFile(_paths), journal with
        {
            Phase = UpdaterSwapJournal.PhaseSwitching,
            OldFiles = FileTree.Scan(UpdaterSelfUpdate.TargetDirectory(root)),
            OldPath = UpdaterSelfUpdate.OldDirectory(root),
        });
        Directory.Move(UpdaterSelfUpdate.TargetDirectory(root), UpdaterSelfUpdate.OldDirectory(root));
        Directory.Delete(UpdaterSelfUpdate.NewDirectory(root), recursive: true);

        var recovered = UpdaterSelfUpdate.Recover(_paths, _options, TimeSpan.Zero);

        Assert.Equal(UpdaterRecoveryOutcome.RolledBack, recovered.Outcome);
        Assert.Equal("updater 1.0", Updater());
        Assert.False(File.Exists(UpdaterSelfUpdate.JournalFile(_paths)));
    }

    [Fact]
    public void CarriedUpdaterThatDiffersFromTheSignedListIsNotStaged()
    {
        File.WriteAllText(Path.Combine(UpdaterSelfUpdate.PayloadDirectory(_paths.InstallRoot), "Galvotec.Update.dll"), "changed");

        var staged = UpdaterSelfUpdate.Stage(_paths, _options);

        Assert.Equal((UpdaterSelfUpdateOutcome.Failed, "updater_unverified"), (staged.Outcome, staged.Code));
        Assert.False(Directory.Exists(UpdaterSelfUpdate.NewDirectory(_paths.InstallRoot)));
    }
}
