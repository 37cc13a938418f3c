using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Services.Update;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Bekleyen güncelleme seçimi (Faz-3.5). Üç düğme: <see cref="UpdateReminderChoice.InstallNow"/>
/// (ancak hiç engel yokken),
/// <see cref="UpdateReminderChoice.Tonight"/> (bu gece otomatik — varsayılan, sakin ve doğru yol),
/// <see cref="UpdateReminderChoice.Later"/> (daha sonra sor).
/// </summary>
public sealed partial class UpdateReminderDialogViewModel : DialogViewModel<UpdateReminderChoice?>
{
    /// <summary>
    /// The base title is built before the null check below, so a missing pending version throws
    /// ArgumentException only after the title is formed with an empty version.
    /// </summary>
    public UpdateReminderDialogViewModel(UpdateStatusDto status)
        : base($"Lokmo {status.Pending?.Version} hazır")
    {
        var pending = status.Pending ?? throw new ArgumentException("Bekleyen sürüm yok.", nameof(status));
        Version = pending.Version;
        IsMandatory = pending.Mandatory;
        NoteLines = SplitNotes(pending.Notes);
        // Any entry here disables InstallNow; the same list is joined into the blocked text.
        Blockers = UpdateReminderPolicy.WorkBlockers(status);
        WindowText = $"Bu gece kur: {status.MaintenanceWindow} arasında, açık iş yokken kendiliğinden kurulur.";
    }

    public string Version { get; }
    public bool IsMandatory { get; }

    /// <summary>Sürüm notu madde madde.</summary>
    public IReadOnlyList<string> NoteLines { get; }

    public IReadOnlyList<string> Blockers { get; }

    /// <summary>Ancak hiç açık iş yokken etkin.</summary>
    public bool CanInstallNow => Blockers.Count == 0;

    public string? InstallNowBlockedText =>
        CanInstallNow
            ? null
            : "Şimdi kurulamaz: " + string.Join(", ", Blockers)
              + ". Bunlar bitince kurabilirsiniz ya da bu gece kendiliğinden kurulur.";

    public string WindowText { get; }

    /// <summary>Zorunlu sürümde ne olduğu söylenir.</summary>
    public string? MandatoryText =>
        IsMandatory
            ? "Zorunlu güncelleme: güvenlik ya da yasal düzeltme içerir."
              + " En geç bir sonraki bakım penceresinde kurulur; en çok 24 saat ertelenebilir."
            : null;

    public string LaterText => IsMandatory ? "Daha sonra hatırlat (bir sonraki girişte)" : "Daha sonra hatırlat";

    /// <summary>Sürüm notunu okunur madde listesine böler (baş madde imleri atılır, ilk 8 madde).</summary>
    internal static IReadOnlyList<string> SplitNotes(string? notes) =>
        (notes ?? "").Split(['\n', '\r', '•', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => l.TrimStart('-', '*', ' '))
        .Where(l => l.Length > 0)
        .Take(8)
        .ToList() switch
        { [] => ["Bu sürümde iyileştirmeler ve düzeltmeler var."], var lines => lines };

    /// <summary>
    /// CanExecute reads CanInstallNow once per query. Blockers never change after construction, so
    /// the button state is fixed for the dialog's life.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallNow))]
    private void InstallNow() => Close(UpdateReminderChoice.InstallNow);

    [RelayCommand]
    private void Tonight() => Close(UpdateReminderChoice.Tonight);

    [RelayCommand]
    private void Later() => Close(UpdateReminderChoice.Later);

    /// <summary>Enter — varsayılan yol: bu gece kur.</summary>
    public override void Accept() => Close(UpdateReminderChoice.Tonight);

    /// <summary>
    /// Closing without choosing counts as Later, so the dialog never returns null from its own
    /// buttons.
    /// </summary>
    public override void Cancel() => Close(UpdateReminderChoice.Later);
}
