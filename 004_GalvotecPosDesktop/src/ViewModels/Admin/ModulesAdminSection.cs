/*
 * Lists store modules from the API and runs the purchase of a module that is not yet enabled.
 * BuyAsync asks the purchase flow to fetch a quote and open a payment page, then records the
 * pending module. CheckPaymentAsync asks the flow to check the license, reloads the list and
 * clears the pending state only when the checked outcome includes that module. PrinterPickerOption
 * is a separate row type that hands its toggle back to whoever created it.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Licensing;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Modüller bölümü: trial'daki modüller (adı + fiyat) + satın alma.</summary>
public sealed partial class ModulesAdminSection : AdminSection
{
    private readonly IStorePurchaseFlow _store;

    public ModulesAdminSection(PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run, IStorePurchaseFlow store)
        : base("Modüller", "\uE719", ctx, run) => _store = store;

    protected override bool AffectedByLicense => false;

    /// <summary>
    /// The fetched DTO goes straight to Apply, which replaces the flags, the info text and all rows
    /// in one pass.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
        => Apply(await Ctx.Api.GetStoreModulesAsync(ct));

    internal void Apply(StoreModulesDto dto)
    {
        IsTrial = dto.IsTrial;
        PricesAvailable = dto.PricesAvailable;
        InfoText = dto.Message;
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        Rows = dto.Modules.Select(m => new ModuleStoreRow(
            m.Module, ModuleNames.Display(m.Module, m.DisplayName), m.Description,
            PriceText(m, tr), m.Enabled, m.Purchasable)).ToList();
    }

    internal static string PriceText(StoreModuleDto m, System.Globalization.CultureInfo tr)
        => "Fiyat için bayinize danışın";

    // ── Satın alma ──────────────────────────────────────────────────────

    [ObservableProperty]
    private IReadOnlyList<ModuleStoreRow> _rows = Array.Empty<ModuleStoreRow>();
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private bool _pricesAvailable;
    [ObservableProperty] private string? _infoText;

    [ObservableProperty] private bool _awaitingPayment;
    [ObservableProperty] private LicensedModule? _pendingModule;
    [ObservableProperty] private StoreQuoteDto? _lastQuote;

    [RelayCommand]
    private async Task BuyAsync(ModuleStoreRow row)
    {
        // Null rows and rows already enabled are ignored, so an active module cannot be bought
        // again.
        if (row is null || row.Enabled) return;
        // In trial mode no quote is requested. The trial purchase page opens only if the user
        // confirms the dialog.
        if (IsTrial)
        {
            Message = "Deneme sürümünde modül satın alınamaz. Önce paketinizi satın alın.";
            if (await Ctx.Dialogs.ConfirmAsync("Modül satın alma",
                    "Deneme sürümünde modül satın alınamaz. Önce paketinizi satın alın.",
                    "Paketi satın al", "Vazgeç", danger: false))
                _store.OpenTrialPurchasePage();
            return;
        }
        // The flag is set inside the lambda, so it stays false unless PurchaseAsync completes and
        // reports that the page opened.
        var opened = false;
        await Run(async ct => opened = await _store.PurchaseAsync(c => Ctx.Api.GetModuleQuoteAsync(row.Module, c), ct));
        // The quote is copied even when no page opened.
        LastQuote = _store.LastQuote;
        if (opened)
        {
            AwaitingPayment = true;
            PendingModule = row.Module;
            Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
        }
    }

    [RelayCommand]
    private async Task CheckPaymentAsync()
    {
        LicenseCheckOutcome? outcome = null;
        // The list is reloaded only when the check ran successfully. A failed check leaves the
        // pending state untouched for a later retry.
        if (await Run(async ct => outcome = await _store.CheckAsync(ct)))
        {
            await Run(LoadAsync);
            if (PendingModule is { } m && (outcome?.Modules?.Contains(m) ?? false))
            {
                // The display name comes from the freshly reloaded rows. If the module is not
                // listed, its enum name is used instead.
                Message = $"{Rows.FirstOrDefault(r => r.Module == m)?.Name ?? m.ToString()} modülü açıldı.";
                AwaitingPayment = false;
                PendingModule = null;
            }
            else Message = "Ödeme henüz lisansınıza yansımadı. Birkaç dakika sonra yeniden deneyin.";
        }
    }

    [RelayCommand]
    private Task ReloadAsync() => Run(LoadAsync);
}

public sealed partial class PrinterPickerOption : ObservableObject
{
    private readonly Action<PrinterPickerOption> _toggle;

    /// <summary>
    /// The owner's callback receives this option, so the owner decides how the group and own flags
    /// change.
    /// </summary>
    public PrinterPickerOption(string station, Action<PrinterPickerOption> toggle)
    {
        _toggle = toggle; Station = station;
    }

    public string Station { get; }

    [ObservableProperty] private bool _isFromGroup;
    [ObservableProperty] private bool _isOwn;
    [ObservableProperty] private string _stateText;

    [RelayCommand]
    private void Toggle() => _toggle(this);
}
