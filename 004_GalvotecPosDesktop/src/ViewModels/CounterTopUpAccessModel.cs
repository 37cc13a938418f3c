/*
 * Holds the loyalty counter top-up settings fetched from the API and derives from them whether the
 * top-up dialog may open, whether it is locked and why, and the text shown when locked.
 * RefreshAsync fills Settings and turns a disabled-module API error or any other failure into a
 * locked setting instead of throwing. OpenAsync checks the take-payment permission, refreshes,
 * then shows either the top-up dialog or the locked prompt. Finished is raised once the dialog
 * closes, even if it throws, and Settings is refreshed again afterwards.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Loyalty elden yükleme geçidi için erişim özeti: kullanma ve mutabakat yetkisi, modül/sağlayıcı kilidi.</summary>
public sealed partial class CounterTopUpAccessModel : ObservableObject
{
    private readonly PageContext _ctx;

    /// <summary>
    /// Each change to Settings raises notifications for every derived property listed, so bindings
    /// on them update; a new property derived from Settings must be added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded), nameof(IsAvailable), nameof(IsLocked), nameof(IsNotSetUp), nameof(LockReason), nameof(LockedCaption), nameof(LockedBody))]
    private LoyaltyCounterTopUpSettingsDto? _settings;

    public CounterTopUpAccessModel(PageContext ctx) => _ctx = ctx;

    /// <summary>Yükleme penceresi kapandığında tetiklenir; çağıran sayfa ekranını tekrar çekmeli.</summary>
    public event EventHandler? Finished;

    public bool CanUse => _ctx.Session.Has(Permission.TakePayment);

    public bool CanReconcile => _ctx.Session.Has(Permission.CloseShift);

    public bool IsLoaded => Settings is not null;

    public bool IsAvailable => Settings is { Available: true };

    public bool IsLocked => Settings is { Available: false };

    /// <summary>
    /// Null while nothing is loaded or while available; a locked setting without a reason falls
    /// back to "offline", so Available false with a null LockReason yields "offline".
    /// </summary>
    public string? LockReason => Settings is null || Settings.Available ? null : Settings.LockReason ?? "offline";

    /// <summary>Modül bu lisansta değil veya sağlayıcı bir kere seçilmemiş: kilit ekranı kısayol taşır, başka durumlar salt bilgidir.</summary>
    public bool IsNotSetUp => LockReason is "module_missing" or "not_configured";

    /// <summary>
    /// Caption and body come from CounterTopUpRules.Lock for the current reason and stay null
    /// unless locked, so the not-loaded state shows no lock text.
    /// </summary>
    public string? LockedCaption => IsLocked ? CounterTopUpRules.Lock(LockReason).Caption : null;

    public string? LockedBody => IsLocked ? CounterTopUpRules.Lock(LockReason).Body : null;

    /// <summary>Ayarı çekip Settings'i kurar; modül kapalıysa ya da ayara ulaşılamazsa kilitli bir ayar yazar.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            Settings = await _ctx.Api.GetLoyaltyCounterTopUpSettingsAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch so a cancelled refresh leaves Settings as it was
            // instead of recording the gate as offline.
            throw;
        }
        catch (ApiException ex) when (ex.Code == "license_module_disabled")
        {
            // Maps to module_missing, one of the two reasons that IsNotSetUp and ShowLockedAsync
            // treat as fixable from the admin screens.
            Settings = Ungecilebilir("module_missing");
        }
        catch (Exception)
        {
            // Every other failure becomes an offline lock, so callers never see the exception.
            Settings = Ungecilebilir("offline");
        }
    }

    /// <summary>RefreshAsync gibi çalışır, iptali yutar.</summary>
    public async Task RefreshQuietlyAsync(CancellationToken ct = default)
    {
        try
        {
            await RefreshAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    public async Task OpenAsync()
    {
        // Without the permission the command returns silently, with no prompt.
        if (!CanUse) return;
        await RefreshQuietlyAsync();
        // If an OperationCanceledException still left Settings null, IsAvailable is false and the
        // locked prompt opens with an empty body.
        if (!IsAvailable)
        {
            await ShowLockedAsync();
            return;
        }
        try
        {
            // Settings is non-null here because IsAvailable requires a loaded setting.
            await _ctx.Dialogs.ShowCounterTopUpAsync(Settings!);
        }
        finally
        {
            // In finally so the page reloads even if the dialog throws; the refresh below runs
            // only after a normal close.
            Finished?.Invoke(this, EventArgs.Empty);
        }
        await RefreshQuietlyAsync();
    }

    /// <summary>KİLİTLİ ekranı. Modül yok / sağlayıcı yok ise yönetici için kısayol verir, diğer durumda salt bilgi.</summary>
    public async Task ShowLockedAsync()
    {
        var reason = LockReason;
        // The shortcut is offered only for the two not-set-up reasons and only to a session with
        // ManageSettings; otherwise the prompt has a single OK button because cancelText is null.
        var canOpen = reason is "module_missing" or "not_configured" && _ctx.Session.Has(Permission.ManageSettings);
        var go = await _ctx.Dialogs.ConfirmAsync(
            Strings.TopUp_Title,
            LockedBody ?? string.Empty,
            okText: canOpen
                ? (reason == "module_missing" ? Strings.TopUp_GoModules : Strings.TopUp_GoConnections)
                : Strings.Common_Ok,
            cancelText: canOpen ? Strings.Common_Close : null);
        // Stops on cancel, and also on purely informational prompts where OK just closes.
        if (!go || !canOpen) return;
        if (reason == "module_missing")
            await _ctx.Navigator.ToAdminSectionAsync<ModulesAdminSection>();
        else
            await _ctx.Navigator.ToAdminSectionAsync<ConnectionsAdminSection>(s => s.SelectedTab = "loyalty");
    }

    /// <summary>Verilen kilit nedeniyle kullanılamaz bir ayar üretir.</summary>
    internal static LoyaltyCounterTopUpSettingsDto Ungecilebilir(string reason) => new(false, reason, 0, 0, 0, false, 0);
}
