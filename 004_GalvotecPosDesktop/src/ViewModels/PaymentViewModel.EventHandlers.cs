/*
 * Forwards events from a license state, from lines and from a pay request into this view model, as
 * property notifications, a recalculation and the pay command.
 */
using System;
using System.ComponentModel;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>How often a pending loyalty redemption approval is checked.</summary>
    internal static TimeSpan LoyaltyPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    private void OnLinkPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Each of the three fiscal properties is raised again under this view model's own name,
        // and any other property name is ignored.
        if (e.PropertyName == nameof(ILicenseState.FiscalLinkClosed))
            OnPropertyChanged(nameof(FiscalLinkClosed));
        if (e.PropertyName == nameof(ILicenseState.FiscalLinkNotice))
            OnPropertyChanged(nameof(FiscalLinkNotice));
        if (e.PropertyName == nameof(ILicenseState.FiscalDeviceWarning))
            OnPropertyChanged(nameof(FiscalDeviceWarning));
    }

    private void OnLinePropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Runs on any property change of the sender, whatever its name.
        Recalc();
    }

    private void OnPayRequested(object? sender, EventArgs e)
    {
        // The command's task is not awaited, so the handler returns at once.
        PayCommand.ExecuteAsync(null);
    }
}
