/*
 * A view model behind the license lock overlay, whose Kind picks the Turkish title, body text and
 * which actions are offered. The renew, upgrade, key-entry and close-out commands first require a
 * manager PIN sign-in through the close-out session. Purchase, activation and check work runs
 * inside Guard, which sets IsBusy and routes exceptions to the error handler. A successful key
 * activation, or a purchase check that reports access, ends in AfterUnlockAsync. Navigation and
 * license UI services are resolved from the service provider only when a command runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

/// <summary>
/// One overlay for the license blockers, selected by <see cref="Kind"/>.
/// </summary>
public sealed partial class LicenseLockViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly ILicenseState _license;
    private readonly IStorePurchaseFlow _store;
    private readonly ICloseOutSession _closeOut;
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    private readonly IErrorHandler _errors;

    public LicenseLockViewModel(IServiceProvider services, ILicenseState license, IStorePurchaseFlow store, ICloseOutSession closeOut,
        IPosApi api, IDialogService dialogs, IErrorHandler errors)
    {
        _services = services;
        _license = license;
        _store = store;
        _closeOut = closeOut;
        _api = api;
        _dialogs = dialogs;
        _errors = errors;
    }

    public IReadOnlyList<UpgradeOption> UpgradeOptions { get; } =
    [
        new UpgradeOption("Professional", "Profesyonel"),
        new UpgradeOption("Enterprise", "Kurumsal"),
    ];

    /// <summary>
    /// Title, Body, DealerContact, CanPurchase and CanViewReports are computed from Kind, so they
    /// are notified here for bindings to refresh when the blocker kind changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(Body))]
    [NotifyPropertyChangedFor(nameof(DealerContact))]
    [NotifyPropertyChangedFor(nameof(CanPurchase))]
    [NotifyPropertyChangedFor(nameof(CanViewReports))]
    private LicenseBlockerKind _kind = LicenseBlockerKind.MembershipExpired;

    public string Title => Kind switch
    {
        LicenseBlockerKind.Suspended => "Lisansınız durduruldu",
        LicenseBlockerKind.SalesLocked => "Satış kapalı: lisans bedeli bekleniyor",
        _ => "Lokmo üyeliğinizin süresi doldu",
    };

    /// <summary>
    /// For Suspended, the license message is passed through HidePrices, and the fixed sentence is
    /// used when that returns null; every kind other than Suspended and SalesLocked gets the
    /// default text.
    /// </summary>
    public string Body => Kind switch
    {
        LicenseBlockerKind.Suspended => DealerLicenseRules.HidePrices(_license.Message)
                                        ?? "Lokmo üyeliğinizin süresi doldu. Verileriniz güvende.",
        LicenseBlockerKind.SalesLocked =>
                                        "Bu kurulumun 14 günlük deneme süresi doldu ve lisans bedeli henüz ödenmedi. " +
                                        "Kasa açılır ve verileriniz korunur, ancak yeni adisyon açılamaz ve satış yapılamaz. " +
                                        "Açık adisyonları kapatabilir, gün sonu alabilir ve raporlarınıza bakabilirsiniz.\n\n" +
                                        "Satışı açmak için bayinizle görüşün. Bayiniz ödemeyi yaptıktan sonra \"Kontrol et\" düğmesine basın.",
        _ => "Lokmo üyeliğinizin süresi doldu. Verileriniz güvende.",
    };

    public string DealerContact => DealerLicenseRules.DealerContact(_license.Renewal);

    public string SupportLine => LicensingTexts.SupportLine;

    public string CloseOutHint => "Açık adisyonları kapatmak ve gün sonu almak için yönetici PIN'i gerekir.";

    public bool CanPurchase => Kind == LicenseBlockerKind.MembershipExpired;

    /// <summary>
    /// Reports are offered only on the sales lock, and only while the license state still reports
    /// access.
    /// </summary>
    public bool CanViewReports => Kind == LicenseBlockerKind.SalesLocked && _license.IsAccessible;

    [RelayCommand]
    private async Task ViewReportsAsync()
    {
        // The sales lock is dismissed first, and navigation to reports follows only when a session
        // context is registered and authenticated; GetService yields null when none is registered,
        // so the comparison is false and the overlay is simply dismissed.
        _services.GetRequiredService<ILicenseUi>().DismissSalesLock();
        if (_services.GetService<ISessionContext>()?.IsAuthenticated == true)
        {
            await _services.GetRequiredService<INavigator>().ToReportsAsync();
        }
    }

    /// <summary>
    /// True for every kind except Suspended; for Suspended it follows the license state's own
    /// CanCloseOut flag.
    /// </summary>
    public bool CanCloseOut => _license.CanCloseOut || Kind != LicenseBlockerKind.Suspended;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isBusy;

    [RelayCommand]
    private async Task RenewAsync()
    {
        // When sign-in does not succeed, the command returns without touching Message or IsBusy.
        if (!await _closeOut.SignInAsync("Üyeliği yenilemek için yönetici PIN'inizi girin.", default))
        {
            return;
        }

        await Guard(async () =>
        {
            // The renewal quote call is handed over as a delegate, and the browser hint is shown
            // only when PurchaseAsync returns true.
            if (await _store.PurchaseAsync(_api.GetRenewalQuoteAsync, default))
            {
                Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
            }
        });
    }

    [RelayCommand]
    private async Task UpgradeAsync()
    {
        if (!await _closeOut.SignInAsync("Paketi yükseltmek için yönetici PIN'inizi girin.", default))
        {
            return;
        }

        // The dialog lists UpgradeOptions by their Text; a null choice means the picker was
        // dismissed, and nothing is bought.
        var choice = await _dialogs.PickAsync("Paketi yükselt", UpgradeOptions, option => option.Text);
        if (choice is null)
        {
            return;
        }

        await Guard(async () =>
        {
            // The lambda captures the chosen option, so the quote is requested for its Edition,
            // for example "Professional".
            if (await _store.PurchaseAsync(ct => _api.GetUpgradeQuoteAsync(choice.Edition, ct), default))
            {
                Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
            }
        });
    }

    [RelayCommand]
    private async Task EnterKeyAsync()
    {
        if (!await _closeOut.SignInAsync("Lisans anahtarı girmek için yönetici PIN'inizi girin.", default))
        {
            return;
        }

        // A null key with non-null input means a bad format and shows an error; null input means
        // the dialog was cancelled and stays silent. The input is capped at 40 characters.
        var typed = await _dialogs.AskTextAsync("Lisans anahtarı (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX)", null, 40);
        var key = LicenseDisplay.NormalizeKey(typed);
        if (key is null)
        {
            if (typed is not null)
            {
                Message = "Lisans anahtarı biçimi geçersiz.";
            }

            return;
        }

        await Guard(async () =>
        {
            // The license state is updated with the activation result before unlocking; if
            // activation throws, Guard reports the error and AfterUnlockAsync does not run.
            _license.Update(await _api.ActivateLicenseAsync(new Contracts.Licensing.ActivateLicenseRequest { LicenseKey = key }));
            await AfterUnlockAsync();
        });
    }

    [RelayCommand]
    private Task CheckPurchasedAsync() => Guard(async () =>
    {
        var outcome = await _store.CheckAsync(default);
        if (outcome.IsAccessible)
        {
            await AfterUnlockAsync();
            return;
        }

        Message = "Ödeme henüz lisansınıza yansımadı. Birkaç dakika sonra yeniden deneyin.";
    });

    [RelayCommand]
    private async Task CloseOutAsync()
    {
        if (!await _closeOut.SignInAsync("Açık adisyonları kapatmak ve gün sonu almak için yönetici PIN'inizi girin.", default))
        {
            return;
        }

        // Close-out mode is switched on before navigating, so the close-out screen opens with that
        // mode already set.
        _services.GetRequiredService<ILicenseUi>().SetCloseOutMode(true);
        await _services.GetRequiredService<ILicenseNavigator>().ToCloseOutAsync();
    }

    /// <summary>
    /// Order matters here: the close-out session ends and close-out mode is cleared before the app
    /// returns to login with the renewal notice.
    /// </summary>
    private async Task AfterUnlockAsync()
    {
        Message = "Üyeliğiniz yenilendi. Kaldığınız yerden devam edebilirsiniz.";
        await _closeOut.EndAsync();
        _services.GetRequiredService<ILicenseUi>().SetCloseOutMode(false);
        await _services.GetRequiredService<INavigator>().ToLoginAsync("Üyeliğiniz yenilendi. Kaldığınız yerden devam edebilirsiniz.");
    }

    /// <summary>
    /// Because IsBusy is reset in finally, it clears on success and after a handled exception
    /// alike; errors are tagged "license-lock".
    /// </summary>
    private async Task Guard(Func<Task> work)
    {
        try
        {
            IsBusy = true;
            await work();
        }
        catch (Exception ex)
        {
            await _errors.HandleAsync(ex, "license-lock");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
