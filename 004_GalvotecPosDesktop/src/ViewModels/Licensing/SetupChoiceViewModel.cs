/*
 * Shows the first-run choice between license key entry and the free trial. The trial is offered
 * only when the configured server address points at this machine or a demo host. IsLocalServer
 * reads the current settings each time it is accessed, so CanStartTrial and the explanation text
 * follow setting changes.
 */
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Licensing;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

/// <summary>
/// İlk açılışta kurulum yolu: lisans anahtarı ekranı ya da ücretsiz deneme formu.
/// </summary>
public sealed partial class SetupChoiceViewModel : PageViewModel
{
    private readonly ILicenseNavigator _nav;
    private readonly ISettingsStore _settings;

    public SetupChoiceViewModel(PageContext ctx, ILicenseNavigator nav, ISettingsStore settings) : base(ctx)
    {
        _nav = nav;
        _settings = settings;
    }

    public override string Title => "İlk kurulum";
    public string Intro => "Lokmo'ya hoş geldiniz. Lisans anahtarınızla kurulumu tamamlayın ya da 14 gün ücretsiz deneyin.";
    public string TrialSummary => "14 gün ücretsiz: masa, adisyon, mutfak yazıcıları, stok, raporlar, garson ve mutfak ekranı (en çok 3 cihaz). Denemede yazarkasa (ÖKC) bağlantısı yoktur; adisyonlar bilgi fişiyle kapanır.";

    /// <summary>Ayarlı sunucu adresi bu bilgisayarı (loopback, makine adı) ya da demo
    /// sunucusunu gösteriyorsa yereldir.</summary>
    public bool IsLocalServer =>
        Uri.TryCreate(_settings.Current.ServerUrl, UriKind.Absolute, out var uri)
        && (uri.IsLoopback
            || uri.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("demo.local", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("demo", StringComparison.OrdinalIgnoreCase));

    public bool CanStartTrial => IsLocalServer;
    public string? TrialUnavailableText => IsLocalServer ? null
        : "Ücretsiz deneme yalnız sunucu bilgisayarından başlatılabilir.";

    [RelayCommand]
    private Task HaveKeyAsync() => _nav.ToLicenseKeyEntryAsync();

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        // The command checks CanStartTrial again, so invoking it on a non-local server shows a
        // message instead of opening the trial form.
        if (!CanStartTrial)
        {
            await Ctx.Dialogs.ShowMessageAsync(Title,
                "Ücretsiz deneme yalnız sunucu bilgisayarından başlatılabilir.", false);
            return;
        }

        await _nav.ToTrialSignupAsync();
    }

    [RelayCommand]
    private Task BackAsync() => Ctx.Navigator.ToSetupAsync();
}
