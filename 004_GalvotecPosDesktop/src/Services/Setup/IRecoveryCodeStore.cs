using System.ComponentModel;

namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>The backup recovery code kept on this machine, and whether the owner has saved it.</summary>
public interface IRecoveryCodeStore : INotifyPropertyChanged
{
    string? Code { get; }

    bool HasCode { get; }

    bool IsSaved { get; }

    /// <summary>A generated code that the owner has not saved yet.</summary>
    bool NeedsReminder { get; }

    Task LoadAsync(CancellationToken ct = default);

    /// <summary>Keeps the passphrase; one the owner chose counts as already saved.</summary>
    Task StoreAsync(string code, bool ownPassphrase, CancellationToken ct = default);

    Task MarkSavedAsync(CancellationToken ct = default);
}
