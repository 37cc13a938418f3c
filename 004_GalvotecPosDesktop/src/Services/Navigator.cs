/*
 * Moves the desktop shell between pages by resolving each page's view model from the service
 * provider, setting it up, and handing it to the navigation host as the current page. Every page
 * change goes through NavigateTo, which lets a navigation-aware page refuse to leave unless the
 * call is forced, then runs the leave and arrive hooks around the swap. A lock screen is kept
 * apart from the current page: locking overlays it without changing the page, and unlocking only
 * clears the overlay.
 */
namespace Galvotec.Pos.Desktop.Services;

using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using Microsoft.Extensions.DependencyInjection;

public interface INavigator
{
    object? CurrentPage { get; }

    bool IsLocked { get; }

    Task ToSetupAsync();

    Task ToStartupCheckAsync();

    Task ToDeviceRegisterAsync();

    Task ToLoginAsync(string? message = null);

    Task ToFloorAsync();

    Task ToOrderAsync(OrderContext context);

    Task ToPaymentAsync(Guid orderId, bool quickSale = false);

    Task ToDeliveryAsync();

    Task ToCashAsync();

    Task ToReportsAsync();

    Task ToAdminAsync();

    /// <summary>
    /// The default body ignores the section type and just opens the admin page; Navigator supplies
    /// its own version that also picks the section.
    /// </summary>
    Task ToAdminSectionAsync<TSection>() where TSection : AdminSection => ToAdminAsync();

    Task ToAdminSectionAsync<TSection>(Action<TSection> configure) where TSection : AdminSection => ToAdminAsync();

    Task ToInventoryAsync(StockSectionKind? section = null);

    Task ToPurchaseAssistantAsync();

    Task ToHelpAsync();

    Task ToFirstSetupAsync();

    Task LockAsync();

    void Unlock();
}

/// <summary>
/// The host holds the visible page and the lock overlay, and the session only decides whether
/// locking is allowed.
/// </summary>
public sealed class Navigator(
    IServiceProvider services,
    INavigationHost host,
    ISessionContext session) : INavigator
{
    public object? CurrentPage => host.CurrentPage;

    public bool IsLocked => host.LockScreen is not null;

    public Task ToSetupAsync() =>
        NavigateTo(services.GetRequiredService<SetupViewModel>(), force: true);

    public Task ToStartupCheckAsync()
    {
        // Clears any lock overlay so the startup check is not hidden behind it.
        host.LockScreen = null;
        return NavigateTo(services.GetRequiredService<StartupCheckViewModel>(), force: true);
    }

    public Task ToDeviceRegisterAsync() =>
        NavigateTo(services.GetRequiredService<DeviceRegisterViewModel>(), force: true);

    public Task ToLoginAsync(string? message = null)
    {
        // Clears the lock overlay first, so a forced return to login also ends a lock.
        host.LockScreen = null;

        var vm = services.GetRequiredService<LoginViewModel>();
        // Set before navigating, so the message is already in place when the login page is shown.
        vm.InfoMessage = message;

        return NavigateTo(vm, force: true);
    }

    public Task ToFloorAsync() =>
        NavigateTo(services.GetRequiredService<FloorViewModel>());

    public Task ToOrderAsync(OrderContext context)
    {
        var vm = services.GetRequiredService<OrderViewModel>();
        // Initialized before NavigateTo, so the page has its context before any OnNavigatedToAsync
        // runs; this also happens when the current page then refuses to leave.
        vm.Initialize(context);

        return NavigateTo(vm);
    }

    public Task ToPaymentAsync(Guid orderId, bool quickSale = false)
    {
        var vm = services.GetRequiredService<PaymentViewModel>();
        vm.Initialize(orderId, quickSale);

        return NavigateTo(vm);
    }

    public Task ToDeliveryAsync() =>
        NavigateTo(services.GetRequiredService<DeliveryViewModel>());

    public Task ToCashAsync() =>
        NavigateTo(services.GetRequiredService<CashViewModel>());

    public Task ToReportsAsync() =>
        NavigateTo(services.GetRequiredService<ReportsViewModel>());

    public Task ToAdminAsync() =>
        NavigateTo(services.GetRequiredService<AdminViewModel>());

    public async Task ToAdminSectionAsync<TSection>() where TSection : AdminSection
    {
        await ToAdminAsync();

        // Checks the page after navigating, because the current page may have refused to leave; if
        // it was not an admin page, no section is selected.
        if (host.CurrentPage is AdminViewModel admin)
        {
            var section = admin.Sections.OfType<TSection>().FirstOrDefault();

            // When no section of that type exists, the admin page keeps its current selection.
            if (section is not null)
            {
                admin.SelectedSection = section;
            }
        }
    }

    public async Task ToAdminSectionAsync<TSection>(Action<TSection> configure) where TSection : AdminSection
    {
        await ToAdminSectionAsync<TSection>();

        // Looks the section up again and calls configure only if it exists, so a missing section
        // is skipped without error.
        if (host.CurrentPage is AdminViewModel admin && admin.Sections.OfType<TSection>().FirstOrDefault() is { } section)
        {
            configure(section);
        }
    }

    /// <summary>
    /// Returns at once when help is already showing, so it is neither rebuilt nor reopened.
    /// </summary>
    public Task ToHelpAsync() =>
        host.CurrentPage is HelpViewModel ? Task.CompletedTask : NavigateTo(services.GetRequiredService<HelpViewModel>());

    public Task ToPurchaseAssistantAsync() =>
        host.CurrentPage is PurchaseAssistantViewModel ? Task.CompletedTask : NavigateTo(services.GetRequiredService<PurchaseAssistantViewModel>());

    public Task ToFirstSetupAsync() =>
        NavigateTo(services.GetRequiredService<FirstSetupViewModel>(), force: true);

    public Task ToInventoryAsync(StockSectionKind? section = null)
    {
        // On the inventory page with a section given, switches the section in place. With no
        // section, it navigates to a newly resolved inventory view model.
        if (host.CurrentPage is InventoryViewModel current && section.HasValue)
        {
            current.SelectSection(section.Value);
            return Task.CompletedTask;
        }

        var vm = services.GetRequiredService<InventoryViewModel>();
        vm.InitialSection = section;

        return NavigateTo(vm);
    }

    public async Task LockAsync()
    {
        // Does nothing when already locked or when no user is signed in.
        if (host.LockScreen is not null || !session.IsAuthenticated)
        {
            return;
        }

        // Open dialogs are closed before the overlay is set, so none stays above the lock screen.
        services.GetRequiredService<IDialogService>().CloseAll();

        var lockVm = services.GetRequiredService<LockViewModel>();
        host.LockScreen = lockVm;
        await lockVm.OnNavigatedToAsync();
    }

    public void Unlock()
    {
        host.LockScreen = null;
    }

    private async Task NavigateTo(object next, bool force = false)
    {
        if (host.CurrentPage is INavigationAware currentAware)
        {
            // A forced change skips CanLeaveAsync but still calls OnNavigatedFrom on the page
            // being left.
            if (!force && !await currentAware.CanLeaveAsync())
            {
                return;
            }

            currentAware.OnNavigatedFrom();
        }

        // The page is swapped before OnNavigatedToAsync, so the new page is already current while
        // it loads.
        host.CurrentPage = next;

        if (next is INavigationAware nextAware)
        {
            await nextAware.OnNavigatedToAsync();
        }
    }
}
