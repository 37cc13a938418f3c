/*
 * A view model behind the trial-expired blocker, offering buying, key entry, a purchase check and
 * a way through to reports. Unlike the lock overlay, it needs no PIN sign-in: key entry is gated
 * by the current session's ViewReports permission. Busy state and error handling are written
 * inline in each command, with their own error tags. A successful activation or check only updates
 * the license state and Message, and does not navigate.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

public sealed partial class TrialExpiredViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly ILicenseState _license;
    private readonly IStorePurchaseFlow _store;
    private readonly IPosApi _api;
    private readonly ISessionContext _session;
    private readonly IDialogService _dialogs;
    private readonly IErrorHandler _errors;

    public TrialExpiredViewModel(
        IServiceProvider services,
        ILicenseState license,
        IStorePurchaseFlow store,
        IPosApi api,
        ISessionContext session,
        IDialogService dialogs,
        IErrorHandler errors)
    {
        _services = services;
        _license = license;
        _store = store;
        _api = api;
        _session = session;
        _dialogs = dialogs;
        _errors = errors;
    }

    public string Title => "Lokmo deneme süreniz doldu";
    public string Body => "Lokmo deneme süreniz doldu. Verileriniz korunuyor. Satın alarak kaldığınız yerden devam edin.";
    public string SupportLine => LicensingTexts.SupportLine;
    /// <summary>
    /// Buying is offered only when TrialRules.IsTrustedUrl accepts the license's PurchaseUrl.
    /// </summary>
    public bool CanBuy => TrialRules.IsTrustedUrl(_license.PurchaseUrl);

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isBusy;

    [RelayCommand]
    private void Buy()
    {
        // The message depends on whether OpenTrialPurchasePage reports that the page was opened.
        Message = _store.OpenTrialPurchasePage()
            ? "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın."
            : "Satın alma sayfası açılamadı; GALVOTEC destek ile görüşün.";
    }

    [RelayCommand]
    private async Task EnterKeyAsync()
    {
        // The ViewReports permission serves as the manager check; without it, the user is asked to
        // log in as a manager, and no dialog opens.
        if (!_session.Has(Permission.ViewReports))
        {
            Message = "Lisans anahtarını girmek için yönetici olarak giriş yapın.";
            return;
        }

        // As in the lock overlay, cancelling the dialog stays silent, while typed text that
        // NormalizeKey rejects shows a format error.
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

        try
        {
            IsBusy = true;
            var status = await _api.ActivateLicenseAsync(new ActivateLicenseRequest { LicenseKey = key });
            // The activation result replaces the license state; on failure the state is left
            // unchanged and the error is reported as "trial-activate".
            _license.Update(status);
            Message = "Lisans etkinleştirildi.";
        }
        catch (Exception ex)
        {
            await _errors.HandleAsync(ex, "trial-activate");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckPurchasedAsync()
    {
        try
        {
            IsBusy = true;
            var outcome = await _store.CheckAsync(default);
            // An outcome still marked as trial means the payment has not arrived yet; any other
            // outcome shows the full-license notice with the fiscal printer setup hint.
            Message = outcome.IsTrial
                ? "Ödeme henüz lisansınıza yansımadı. Birkaç dakika sonra yeniden deneyin."
                : "Lokmo tam lisansa geçildi; tüm verileriniz, menünüz ve ayarlarınız korundu. Mali fiş için yazarkasa (ÖKC) ayarını yapın: Yönetim → ÖKC.";
        }
        catch (Exception ex)
        {
            await _errors.HandleAsync(ex, "trial-check");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ViewDataAsync()
    {
        // The blocker is dismissed for everyone, but navigation to reports happens only for an
        // authenticated session.
        _services.GetRequiredService<ILicenseUi>().DismissTrialBlocker();
        if (_session.IsAuthenticated)
        {
            await _services.GetRequiredService<INavigator>().ToReportsAsync();
        }
    }
}
