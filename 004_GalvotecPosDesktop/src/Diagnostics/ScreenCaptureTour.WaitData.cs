using System.Windows;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Dev-only screenshot tour: po każdym ekranie robi PNG renderu okna.
/// Właczane przez <c>SCT1_SCREENSHOT_TOUR=1</c> (opcjonalnie <c>SCT1_HOLD_PIN</c>).
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Waits until the sign-in view stops loading data, so a capture shows a settled screen; the
    /// shell argument is not read here.
    /// </summary>
    async Task WaitDataAsync(ShellViewModel shell)
    {
        // Gives up after 120 polls of 50 ms, about 6 seconds, and returns at once if no sign-in
        // view is active.
        for (var i = 0; i < 120 && LoginGlassView.ActiveInstance?.NativeDataBusy == true; i++)
            await Task.Delay(50);
    }
}
