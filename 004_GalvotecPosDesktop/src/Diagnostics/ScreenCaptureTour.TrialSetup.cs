/*
 * Walks the app through the setup path on a demo server that has been reset to a fresh state, and
 * takes a picture of each screen state along the way. Tour drives navigation and the view models
 * directly. Each step checks shell.CurrentPage, and when the page is not of the expected type, all
 * later steps are skipped. SaveShotAsync renders a sized element over a solid background into a
 * PNG under outDir. ShowAdvancedSettings scrolls the window to one control found by its
 * AutomationId.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Тур по экранам приложения: проходит путь установки на демо-данных
/// и сохраняет скриншот каждого экрана.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task Tour()
    {
        var navigator = services.GetRequiredService<INavigator>();
        var shell = services.GetRequiredService<ShellViewModel>();
        var demo = services.GetRequiredService<Services.Demo.DemoPosApi>();
        var licenseNavigator = services.GetRequiredService<Services.Licensing.ILicenseNavigator>();

        // Свежий сервер — идём по пути установки.
        demo.SimulateFreshServer();

        await Pause(400);
        await licenseNavigator.ToSetupChoiceAsync();
        await Pause(700);
        await Snap(Tr.Tr.Tr1());

        await licenseNavigator.ToTrialSignupAsync();
        await Pause(500);

        // If navigation did not land on the signup page, the tour ends here without further shots.
        if (shell.CurrentPage is TrialSignupViewModel signupVm)
        {
            signupVm.FullName = Tr.Tr.Tr3();
            signupVm.BusinessName = Tr.Tr.Tr4();
            signupVm.Phone = Tr.Tr.Computed();
            signupVm.KvkkAccepted = true;

            await signupVm.SendCodeCommand.ExecuteAsync(null);
            await Pause(600);
            await Snap(Tr.Tr.Tr5());

            // The extra info is shown only for this shot and then hidden, so later screens are
            // captured in their default state.
            signupVm.ShowMoreInfo = true;
            await Pause(400);
            await Snap(Tr.Tr.Tr7());
            signupVm.ShowMoreInfo = false;

            signupVm.Code = Tr.Tr.Tr8();
            // AutoStartTask is read after Code is assigned and awaited only when non-null, so the
            // page switch can finish before CurrentPage is checked.
            var autoStartTask = signupVm.AutoStartTask;
            if (autoStartTask is not null) { await autoStartTask; }
            await Pause(900);
            if (shell.CurrentPage is FirstSetupViewModel setupVm)
            {
                // Each digit is pressed on both keypads in the same order, so the PIN and its
                // repeat always match.
                foreach (var d in Tr.Tr.Tr9())
                {
                    setupVm.Pin.PressCommand.Execute(d.ToString());
                    setupVm.PinRepeat.PressCommand.Execute(d.ToString());
                }
                await Pause(500);
                await Snap(Tr.Tr.Tr10());

                setupVm.ShowAdvanced = true;
                await Pause(500);
                await Snap(Tr.Tr.Tr11());

                setupVm.ShowAdvanced = false;
                // A problem is set only for the error shot and cleared before FinishCommand runs.
                setupVm.Problem = new SetupProblem(Tr.Tr.Tr12(), Tr.Tr.Tr13());
                await Pause(400);
                await Snap(Tr.Tr.Tr14());

                setupVm.Problem = null;
                await setupVm.FinishCommand.ExecuteAsync(null);
                await Pause(900);
                await Snap(Tr.Tr.Tr15());

                await navigator.ToFloorAsync();
                await Pause(1000);
                await Snap(Tr.Tr.Tr16());

                await shell.OpenRecoveryCodeCommand.ExecuteAsync(null);
                await Pause(1200);

                // The recovery panel is captured only when the admin page opens with the backup
                // section selected.
                if (shell.CurrentPage is AdminViewModel adminVm &&
                    adminVm.SelectedSection is BackupAdminSection backupSection)
                {
                    // If RecoveryPanel is null, nothing is toggled, but the shot is still taken.
                    backupSection.RecoveryPanel?.ToggleCommand.Execute(null);
                    await Pause(400);
                    await Snap(Tr.Tr.Tr18());
                }
            }
        }
    }

    private async Task SaveShotAsync(FrameworkElement root, int width, int height, Brush background, string name)
    {
        var size = new Size(width, height);
        root.Width = width;
        root.Height = height;

        // Дать WPF дорисоваться перед снимком.
        await Pause(500);

        // Without an output directory, the element is still sized and the pause still happens, but
        // nothing is rendered or written.
        if (outDir is null)
        {
            return;
        }

        // Measure and Arrange at the target size force layout at exactly these dimensions before
        // rendering.
        root.Measure(size);
        root.Arrange(new Rect(size));

        // At 96 DPI one unit equals one pixel, so a width of 1280 gives a 1280-pixel-wide image.
        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(background, null, new Rect(size));
        }

        // The background is rendered first and the element over it, so transparent areas show the
        // background.
        rtb.Render(visual);
        rtb.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var stream = File.Create(Path.Combine(outDir, name + Tr.Tr.Uw()));
        encoder.Save(stream);
    }

    private async Task ShowAdvancedSettings()
    {
        await Pause(200);

        // Прокрутить к элементу с нужным AutomationId.
        FindVisualChildren<FrameworkElement>(window)
            .FirstOrDefault(e => AutomationProperties.GetAutomationId(e) == Tr.Tr.Tr19())
            ?.BringIntoView();

        await Pause(400);
    }
}
