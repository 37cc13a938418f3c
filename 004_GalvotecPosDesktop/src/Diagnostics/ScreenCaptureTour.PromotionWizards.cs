/*
 * Runs a scripted screenshot tour of the app. It turns sounds off, logs in as an admin with the
 * stored device credentials and a PIN, applies the light theme and captures the main page. It then
 * opens the admin promotions section, fills two promotion wizards step by step and captures named
 * screenshots, cancelling each wizard without saving. Every service comes from _services, and
 * fixed delays between steps let the UI settle before each capture.
 */
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Promotions;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Bu harita testte uretilen ekran UI fotograflari.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task TourInternalAsync()
    {
        // Gerçek sesler çalmasın.
        var soundStore = _services.GetRequiredService<ISoundSettingsStore>();
        // The with-expression copies the current settings and changes only Enabled, so the other
        // sound preferences keep their values.
        soundStore.Save(soundStore.Current with { Enabled = false });

        // Cihaz+PIN girisi ile gerçekten login.
        var api = _services.GetRequiredService<IPosApi>();
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        var login = new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = "1234",
        };

        var users = await api.GetLoginUsersAsync(creds);
        // UserId must be set before PinLoginAsync below; First throws InvalidOperationException if
        // no user has RoleName "Admin", which ends the tour with an exception.
        login.UserId = users.First(u => u.RoleName == "Admin").Id;

        var response = await api.PinLoginAsync(login);

        var session = _services.GetRequiredService<ISessionFlow>();
        await session.CompleteLoginAsync(response, restoreLastPage: true);

        // PosPage açılmasını bekle
        await DelayAsync(900);

        var shell = _services.GetRequiredService<ShellViewModel>();
        WriteSecurityLogMarker(shell);

        // Light tema ile ekran çek
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);

        // Pencere boyutu: 1366x768 (orta çözünürlük POS)
        await CaptureAsync(1366, 768);

        // ---------- YÖNETİM ----------
        var nav = _services.GetRequiredService<INavigator>();

        await nav.ToAdminAsync();
        await DelayAsync(1200);

        // The as-cast yields null if navigation did not land on the admin page, and the tour then
        // stops quietly with only the first capture taken.
        var admin = shell.CurrentPage as AdminViewModel;
        if (admin is null) return;

        // En uygun bölüm: Promosyonlar
        var promoSection = admin.Sections.OfType<PromotionsAdminSection>().FirstOrDefault();
        if (promoSection is null) return;
        admin.SelectedSection = promoSection;
        await DelayAsync(1000);

        // Sihirbazı aç - "Belirli Ürün" şablonu seç (1 al 1 öde)
        var ogweTemplate = promoSection.Templates.FirstOrDefault(t => t.Template == PromotionTemplate.BuyGetSame);
        if (ogweTemplate is null) return;

        // The new wizard is read from promoSection.Wizard only after the delay; if it is still
        // null the tour ends there.
        promoSection.NewFromTemplateCommand.Execute(ogweTemplate);
        await DelayAsync(500);

        var wizard = promoSection.Wizard;
        if (wizard is null) return;

        // Adim 0: Isim doldur + bilgi fisi
        wizard.Name = "Özel 1 Al 1 kampanyası";
        wizard.ReceiptLabel = "Stoklarla biter";

        // Adim 1: Buy tabloyu doldur - "Kahve" + "Çay" kategori sec
        // Buy target seçimi: kategori
        wizard.Components[0].Label = "Al";
        wizard.Components[0].AddTarget = wizard.Targets
            .FirstOrDefault(t => t.IsCategory && t.Name == "Kahve");

        // Pay/Get target seçimi: kategori
        wizard.Components[1].Label = "Öde/Al";
        // The second component gets AddTarget assigned twice in a row, Çay then Kek;
        // FirstOrDefault gives null when no category with that name exists.
        wizard.Components[1].AddTarget = wizard.Targets
            .FirstOrDefault(t => t.IsCategory && t.Name == "Çay");
        wizard.Components[1].AddTarget = wizard.Targets
            .FirstOrDefault(t => t.IsCategory && t.Name == "Kek");

        await DelayAsync(600);
        await CaptureAsync("promotion-wizard-1");

        // Adım 2: Kural
        wizard.StepIndex = 2;
        // RewardValue is set as a string, as the wizard's input field would supply it.
        wizard.RewardValue = "1";  // Pay qty = 1 (1 al 1 öde)

        // StepIndex is assigned directly, so steps are jumped without any navigation command; the
        // capture shows step 3 with the step 2 value already set.
        wizard.StepIndex = 3;  // Onay
        await DelayAsync(500);
        await CaptureAsync("promotion-wizard-2");

        // Adım 4: Ayrıcalık (Exclusive) - diğerleri devre dışı
        wizard.StepIndex = 4;
        wizard.Exclusive = true;
        await DelayAsync(500);
        await CaptureAsync("promotion-wizard-3");

        // Sihirbazı temiz kapat (Cancel - kaydetmeden).
        wizard.CancelCommand.Execute(null!);
        await DelayAsync(300);

        // Toplu indirim (BulkDiscount) sihirbazi
        var bulkTemplate = promoSection.Templates.FirstOrDefault(t => t.Template == PromotionTemplate.BulkDiscount);
        // The bulk discount part is optional: a missing template or wizard skips it, and the
        // method still ends normally.
        if (bulkTemplate is not null)
        {
            promoSection.NewFromTemplateCommand.Execute(bulkTemplate);
            await DelayAsync(500);

            var bulkWizard = promoSection.Wizard;
            if (bulkWizard is not null)
            {
                // Indirim orani
                bulkWizard.StepIndex = 2;
                // First throws if RewardKinds has no Percentage entry, which aborts the tour after
                // the earlier captures.
                bulkWizard.RewardKind = bulkWizard.RewardKinds.First(r => r.Value == PromotionRewardKind.Percentage);
                bulkWizard.RewardValue = "15";
                await DelayAsync(500);
                await CaptureAsync("promotion-bulk-1");

                // No delay follows this cancel, because nothing is captured after it.
                bulkWizard.CancelCommand.Execute(null!);
            }
        }
    }
}
