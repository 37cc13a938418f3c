/*
 * Adds the licensing UI to dependency injection. The navigator, purchase flow, close-out session
 * and UI controller are singletons, so their state is shared for the app's lifetime. One example
 * is CloseOutSession.IsActive between sign-in and end. The licensing page view models are
 * transient. The collection is returned for chaining.
 */
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.Licensing;

public static class LicensingUiSetup
{
    public static IServiceCollection AddLicensingUi(this IServiceCollection services)
    {
        services.AddSingleton<ILicenseNavigator, LicenseNavigator>();
        services.AddSingleton<IStorePurchaseFlow, StorePurchaseFlow>();
        services.AddSingleton<ICloseOutSession, CloseOutSession>();
        services.AddSingleton<ILicenseUi, LicenseUiController>();
        services.AddTransient<SetupChoiceViewModel>();
        services.AddTransient<TrialSignupViewModel>();
        services.AddTransient<LicenseKeyEntryViewModel>();
        services.AddTransient<CloseOutViewModel>();
        services.AddTransient<TrialExpiredViewModel>();
        services.AddTransient<LicenseLockViewModel>();
        return services;
    }
}
