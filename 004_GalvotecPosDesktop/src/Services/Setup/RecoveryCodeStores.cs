using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>
/// Keeps the backup recovery code as a DPAPI blob of the signed-in Windows user, with the flag
/// whether the owner has saved it (file, print or e-mail).
/// </summary>
public sealed class DpapiRecoveryCodeStore : InMemoryRecoveryCodeStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Galvotec.Pos.Desktop/recovery/v1");
    private readonly ILogger<DpapiRecoveryCodeStore> _log;

    public DpapiRecoveryCodeStore(ILogger<DpapiRecoveryCodeStore> log) => _log = log;

    public static string FilePath => Path.Combine(AppPaths.Root, "recovery.dat");

    public override async Task LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            var plain = ProtectedData.Unprotect(await File.ReadAllBytesAsync(FilePath, ct).ConfigureAwait(false), Entropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<Stored>(plain);
            CryptographicOperations.ZeroMemory(plain);
            Code = stored?.Code;
            IsSaved = stored?.Saved ?? false;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // A blob of another user or machine reads as no code.
            _log.LogWarning("Stored recovery code unreadable ({Error})", ex.GetType().Name);
        }
    }

    public override async Task StoreAsync(string code, bool ownPassphrase, CancellationToken ct = default)
    {
        await WriteAsync(new Stored(code, ownPassphrase), ct).ConfigureAwait(false);
        Code = code;
        IsSaved = ownPassphrase;
    }

    public override async Task MarkSavedAsync(CancellationToken ct = default)
    {
        if (Code is null || IsSaved) return;
        await WriteAsync(new Stored(Code, true), ct).ConfigureAwait(false);
        IsSaved = true;
    }

    private static async Task WriteAsync(Stored stored, CancellationToken ct)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(stored);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        CryptographicOperations.ZeroMemory(plain);
        await AppPaths.WriteAtomicAsync(FilePath, s => s.WriteAsync(cipher, ct).AsTask(), ct).ConfigureAwait(false);
    }

    private sealed record Stored(string Code, bool Saved);
}

/// <summary>Recovery code kept only in memory (demo mode); the DPAPI store also keeps it on disk.</summary>
public partial class InMemoryRecoveryCodeStore : ObservableObject, IRecoveryCodeStore
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCode), nameof(NeedsReminder))]
    private string? code;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsReminder))]
    private bool isSaved;

    public bool HasCode => !string.IsNullOrEmpty(Code);

    public bool NeedsReminder => HasCode && !IsSaved;

    public virtual Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;

    public virtual Task StoreAsync(string code, bool ownPassphrase, CancellationToken ct = default)
    {
        Code = code;
        IsSaved = ownPassphrase;
        return Task.CompletedTask;
    }

    public virtual Task MarkSavedAsync(CancellationToken ct = default)
    {
        IsSaved = HasCode;
        return Task.CompletedTask;
    }
}
