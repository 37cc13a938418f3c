/*
 * Switches the navigation host to licensing view models resolved from the service provider. Each
 * public method resolves one view model and hands it to Navigate. The first-setup page is
 * prefilled with the business name, trial flag and optional full name before that hand-off.
 * Navigate notifies the leaving page, swaps CurrentPage, then awaits the arriving page. Pages
 * without INavigationAware are swapped with no notification.
 */
using System;
using System.Threading.Tasks;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.Licensing;

/// <summary>
/// Navigates the shell to the licensing UI pages. Each page view model is resolved from DI.
/// </summary>
public sealed class LicenseNavigator : ILicenseNavigator
{
    /// <summary>
    /// Resolving on every call gives transient view models a fresh instance per visit.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly INavigationHost host;

    public LicenseNavigator(IServiceProvider services, INavigationHost host)
    {
        this.services = services;
        this.host = host;
    }

    /// <inheritdoc />
    public Task ToSetupChoiceAsync() =>
        Navigate(services.GetRequiredService<SetupChoiceViewModel>());

    /// <inheritdoc />
    public Task ToTrialSignupAsync() =>
        Navigate(services.GetRequiredService<TrialSignupViewModel>());

    /// <inheritdoc />
    public Task ToLicenseKeyEntryAsync() =>
        Navigate(services.GetRequiredService<LicenseKeyEntryViewModel>());

    /// <inheritdoc />
    public Task ToFirstSetupAsync(string businessName, bool trial) =>
        ToFirstSetupAsync(businessName, trial, null);

    /// <inheritdoc />
    public Task ToFirstSetupAsync(string businessName, bool trial, string? fullName)
    {
        var setup = services.GetRequiredService<FirstSetupViewModel>();
        // Prefilled before Navigate, so the values are set when OnNavigatedToAsync runs.
        setup.PrefillFromTrial(businessName, trial, fullName);
        return Navigate(setup);
    }

    /// <inheritdoc />
    public Task ToCloseOutAsync() =>
        Navigate(services.GetRequiredService<CloseOutViewModel>());

    private async Task Navigate(object next)
    {
        // Runs while the leaving page is still current.
        if (host.CurrentPage is INavigationAware leaving)
            leaving.OnNavigatedFrom();
        // Set before the await, so the new page shows while its async load runs.
        host.CurrentPage = next;
        if (next is INavigationAware arriving)
            await arriving.OnNavigatedToAsync();
    }
}
