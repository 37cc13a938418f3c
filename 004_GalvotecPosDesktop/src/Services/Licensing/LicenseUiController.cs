/*
 * Turns the licence state into what the shell shows: which blocking screen (if any), whether the
 * renewal band is visible, and one-off reminder dialogs. Apply is the single place where this is
 * worked out. It runs once in the constructor, again on the UI dispatcher whenever a relevant
 * licence property changes, and after close-out mode is toggled or a blocker is dismissed. Blocker
 * screens are resolved from the service provider only when the wanted blocker kind changes.
 * Dismissal flags and "already shown" keys keep each screen or dialog from reappearing until the
 * underlying state moves on.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.Licensing
{
    public interface ILicenseUi : INotifyPropertyChanged
    {
        ILicenseState License { get; }

        object? Blocker { get; }

        bool HasBlocker { get; }

        void DismissTrialBlocker();

        IRelayCommand BuyCommand { get; }

        IAsyncRelayCommand RenewCommand { get; }

        bool FiscalReminderShown { get; }

        bool IsCloseOutMode { get; }

        void SetCloseOutMode(bool active);

        /// <summary>
        /// The default body does nothing, so implementations without a sales lock need not provide
        /// one.
        /// </summary>
        void DismissSalesLock()
        {
        }
    }

    public sealed partial class LicenseUiController : ObservableObject, ILicenseUi
    {
        private readonly IServiceProvider _services;
        private readonly ISessionContext _session;
        private readonly IDialogService _dialogs;
        private readonly IStorePurchaseFlow _store;
        private readonly IUiDispatcher _ui;
        /// <summary>
        /// The blocker kind last applied; Apply compares against it so the screen is rebuilt only
        /// on a real change.
        /// </summary>
        private LicenseBlockerKind _shown = LicenseBlockerKind.None;
        private bool _trialDismissed;
        private bool _salesDismissed;
        /// <summary>
        /// Holds IsTrial as of the previous Apply, so the paid-conversion reminder fires on the
        /// trial-to-paid transition only.
        /// </summary>
        private bool _hadTrial;
        /// <summary>
        /// Last membership threshold a dialog was shown for; a repeat of the same threshold stays
        /// silent.
        /// </summary>
        private int? _renewalWarnedFor;
        /// <summary>
        /// Holds a "days:renewal date" key, so a new renewal date re-arms the same day count.
        /// </summary>
        private string? _renewalShownFor;

        public LicenseUiController(
            IServiceProvider services,
            ILicenseState license,
            ISessionContext session,
            IDialogService dialogs,
            IStorePurchaseFlow store,
            IUiDispatcher ui)
        {
            _services = services;
            License = license;
            _session = session;
            _dialogs = dialogs;
            _store = store;
            _ui = ui;
            // Seeded from the current state, so the first Apply below cannot see a trial-to-paid
            // transition.
            _hadTrial = license.IsTrial;

            license.PropertyChanged += OnLicenseChanged;
            Apply();
        }

        public ILicenseState License { get; }

        public bool HasBlocker => Blocker is not null;

        public bool FiscalReminderShown { get; private set; }

        private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, since Apply reads only these.
            if (e.PropertyName is nameof(ILicenseState.Blocker) or nameof(ILicenseState.IsTrial)
                or nameof(ILicenseState.Renewal) or nameof(ILicenseState.RenewalDaysLeft)
                or nameof(ILicenseState.ShowRenewalBand) or nameof(ILicenseState.State)
                or nameof(ILicenseState.MembershipDaysLeft) or nameof(ILicenseState.SalesLocked))
            {
                // May be raised off the UI thread; Apply builds and shows screens, so it goes through the dispatcher.
                _ui.Post(Apply);
            }
        }

        /// <summary>
        /// The band also requires ManageSettings, so staff without it never see it even when the
        /// licence asks for it.
        /// </summary>
        public bool ShowRenewalBand => License.ShowRenewalBand && _session.Has(Permission.ManageSettings);

        public RenewalNoticeKind RenewalNoticeShown { get; private set; }

        public int? RenewalWarningShown { get; private set; }

        private void RemindOfRenewalAsync(LicenseRenewalDto renewal)
        {
            if (License.SalesLocked || !_session.Has(Permission.ManageSettings))
            {
                return;
            }

            // Prefers the licence's own count; otherwise days are computed from RenewsAt against
            // the current UTC time.
            var daysLeft = License.RenewalDaysLeft ?? DealerLicenseRules.DaysLeft(renewal.RenewsAt, DateTime.UtcNow);
            var (notice, days) = DealerLicenseRules.Notice(daysLeft);

            if (notice == RenewalNoticeKind.None || daysLeft is null)
            {
                return;
            }

            // For example, a 7-day notice for a given renewal date produces "7:" followed by that
            // date as yyyy-MM-dd; an identical key means this notice was already shown.
            var key = $"{days}:{renewal.RenewsAt:yyyy-MM-dd}";
            if (key == _renewalShownFor)
            {
                return;
            }

            _renewalShownFor = key;
            RenewalWarningShown = days;
            RenewalNoticeShown = notice;

            var (title, body) = DealerLicenseRules.NoticeText(notice, renewal, daysLeft.Value);
            _dialogs.ShowMessageAsync(title, body);
        }

        private void Apply()
        {
            // Leaving the trial-expired state clears its dismissal, so a later expiry blocks
            // again.
            if (License.Blocker != LicenseBlockerKind.TrialExpired)
            {
                _trialDismissed = false;
            }

            if (License.Blocker != LicenseBlockerKind.SalesLocked)
            {
                _salesDismissed = false;
            }

            // Order matters: a dismissed sales lock is lifted only while the licence stays
            // accessible, and close-out mode then hides all three lock kinds. For example,
            // SalesLocked in close-out mode yields None, whatever the dismissal flag says.
            var wanted = License.Blocker switch
            {
                LicenseBlockerKind.TrialExpired when _trialDismissed => LicenseBlockerKind.None,
                LicenseBlockerKind.SalesLocked when _salesDismissed && License.IsAccessible => LicenseBlockerKind.None,
                LicenseBlockerKind.MembershipExpired or LicenseBlockerKind.Suspended or LicenseBlockerKind.SalesLocked when IsCloseOutMode => LicenseBlockerKind.None,
                _ => License.Blocker,
            };

            // Repeated notifications with an unchanged kind keep the current screen instead of
            // resolving a new one.
            if (wanted != _shown)
            {
                _shown = wanted;
                Blocker = wanted switch
                {
                    LicenseBlockerKind.TrialExpired => _services.GetRequiredService<TrialExpiredViewModel>(),
                    LicenseBlockerKind.MembershipExpired or LicenseBlockerKind.Suspended or LicenseBlockerKind.SalesLocked
                        => NewLock(wanted),
                    _ => null,
                };

                (Blocker as INavigationAware)?.OnNavigatedToAsync();
            }

            // Fires when the previous Apply saw a trial and the licence is now accessible, Paid or
            // AwaitingRenewal, for a user with ManageSettings.
            if (_hadTrial && !License.IsTrial && License.IsAccessible && License.State is LicenseStateCode.Paid or LicenseStateCode.AwaitingRenewal
                && _session.Has(Permission.ManageSettings))
            {
                FiscalReminderShown = true;
                _dialogs.ShowMessageAsync("Hatırlatma", "Program Numarası girilerek özel kopya alındı. Yasal demirbaşın korunması ve koddaki fiziksel demirbaş hırsızlığı açıkları nedeniyle fiziksel demirbaş iadeleri kabul edilmemektedir. Siz bilgisayarı tanıtırken üretici nihai ürünle birlikte teslim ettiği saat anda kod numarasını belirliyor. İadeyle geri teslim edilen tüm bilgisayarlar da dahil fiziksel demirbaş adres kodlarını silip tekrar create değeri kullanmaktasınız. Bu nedenle esas kodu bilen açık yazıma erişmiş, tüm koda ve tüm donanım değerlerine sahip olmaktasınız. Yedekten asla bu kodu göndermiyoruz, sizi korumakla yükümlüyüz.");
            }

            _hadTrial = License.IsTrial;
            // Raised on every pass because the band depends on both the licence and the session.
            OnPropertyChanged(nameof(ShowRenewalBand));

            // When a renewal date exists, that path handles the reminder and the
            // membership-threshold path below is skipped.
            if (License.Renewal is { RenewsAt: not null } renewal)
            {
                RemindOfRenewalAsync(renewal);
                return;
            }

            if (!License.ShowRenewalBand || !_session.Has(Permission.ManageSettings))
            {
                return;
            }

            // A null threshold means the remaining days fall outside any warning band.
            var threshold = TrialRules.RenewalThreshold(License.MembershipDaysLeft);
            if (threshold is not null && threshold != _renewalWarnedFor)
            {
                _renewalWarnedFor = threshold;
                RenewalWarningShown = threshold;
                // Formatted with the tr-TR culture, so numbers in the dialog follow Turkish
                // conventions whatever the machine culture is.
                _dialogs.ShowMessageAsync($"Son {threshold} gün", string.Format(CultureInfo.GetCultureInfo("tr-TR"), LicensingTexts.RenewalDialog, License.MembershipDaysLeft));
            }
        }

        /// <summary>
        /// The generated Blocker property also raises HasBlocker, so bindings on either stay in
        /// step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBlocker))]
        private object? _blocker;

        [ObservableProperty]
        private bool _isCloseOutMode;

        /// <summary>
        /// Re-applied right away, so a lock screen hidden for close-out comes back as soon as the
        /// mode ends.
        /// </summary>
        public void SetCloseOutMode(bool active)
        {
            IsCloseOutMode = active;
            Apply();
        }

        /// <summary>Build the seat-lock screen for the given blocker.</summary>
        private LicenseLockViewModel NewLock(LicenseBlockerKind kind)
        {
            var screen = _services.GetRequiredService<LicenseLockViewModel>();
            screen.Kind = kind;
            return screen;
        }

        /// <summary>Releases the sales lock while the licence is still accessible.</summary>
        public void DismissSalesLock()
        {
            // Only a sales lock that is actually on screen can be dismissed, and only while the
            // licence is still accessible; Apply applies the same accessibility condition again.
            if (_shown != LicenseBlockerKind.SalesLocked || !License.IsAccessible)
            {
                return;
            }

            _salesDismissed = true;
            Apply();
        }

        public void DismissTrialBlocker()
        {
            // Ignored unless the trial-expired screen is the one currently shown.
            if (_shown != LicenseBlockerKind.TrialExpired)
            {
                return;
            }

            _trialDismissed = true;
            Apply();
        }

        [RelayCommand]
        private void Buy() => _store.OpenTrialPurchasePage();

        [RelayCommand]
        private async Task RenewAsync()
        {
            // Users without ManageSettings get an explanatory dialog instead of the store flow.
            if (!_session.Has(Permission.ManageSettings))
            {
                await _dialogs.ShowMessageAsync("Yetki Yok", "Üyeliği yenilemeye yalnız firma sahibi yetkilidir.");
                return;
            }

            try
            {
                // The quote is fetched inside the purchase flow, through an IPosApi resolved at
                // call time.
                await _store.PurchaseAsync(ct => _services.GetRequiredService<IPosApi>().GetRenewalQuoteAsync(ct), CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any failure to start the purchase goes to the shared error handler instead of
                // escaping the command.
                await _services.GetRequiredService<IErrorHandler>().HandleAsync(ex, "Üyelik yenileme başlatılamadı");
            }
        }
    }
}
