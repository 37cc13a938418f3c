/*
 * Holds the client's view of its license as observable properties for UI binding, fed from the hub
 * in three ways. Callers send a bare state, a summary, a full status DTO, or an error code through
 * ObserveError, which maps the code to a bare-state update. Each Update overload posts its work
 * through the UI dispatcher and ends with Recompute, which derives Band, BandText and Blocker and
 * raises change notifications for the computed properties. Fields not carried by a given overload
 * keep their earlier values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Client'taki lisans durumu -- hub'dan gelen karar ve hata kodları tek yerde toplanır.
/// </summary>
public sealed partial class LicenseState : ObservableObject, ILicenseState
{
	public LicenseState(IUiDispatcher ui)
	{
		// Every state change goes through this dispatcher rather than being written on the
		// caller's thread.
		_ui = ui;
	}

	/// <summary>
	/// Modül listesi hiç gelmediyse tüm modüller açık sayılır.
	/// </summary>
	public bool HasModule(LicensedModule module) =>
		Modules == null || Modules.Contains(module);

	[ObservableProperty]
	private LicenseBand _band;

	[ObservableProperty]
	private LicenseStateCode _state;

	[ObservableProperty]
	private string? _message;

	[ObservableProperty]
	private bool _isOperational = true;

	[ObservableProperty]
	private bool _isRestricted;

	private readonly IUiDispatcher _ui;

	public bool ShowBand => Band is LicenseBand.Warning or LicenseBand.Restricted or LicenseBand.Locked;

	[ObservableProperty]
	private string _bandText = string.Empty;

	[ObservableProperty]
	private IReadOnlySet<LicensedModule>? _modules;

	[ObservableProperty]
	private bool _isTrial;

	[ObservableProperty]
	private int? _trialDaysLeft;

	[ObservableProperty]
	private bool _isAccessible = true;

	[ObservableProperty]
	private bool _canCloseOut;

	[ObservableProperty]
	private int? _graceDaysLeft;

	[ObservableProperty]
	private int? _membershipDaysLeft;

	[ObservableProperty]
	private string? _purchaseUrl;

	[ObservableProperty]
	private Guid? _licenseId;

	[ObservableProperty]
	private LicenseBlockerKind _blocker;

	[ObservableProperty]
	private bool _fiscalLinkClosed;

	[ObservableProperty]
	private string? _fiscalLinkNotice;

	[ObservableProperty]
	private bool _isFreePlan;

	[ObservableProperty]
	private string? _fiscalDeviceWarning;

	[ObservableProperty]
	private string? _planNotice;

	[ObservableProperty]
	private bool _recipeCostLocked;

	[ObservableProperty]
	private bool _fiscalDeviceClosed;

	[ObservableProperty]
	private LicenseRenewalDto? _renewal;

	[ObservableProperty]
	private int? _renewalDaysLeft;

	[ObservableProperty]
	private bool _salesLocked;

	/// <summary>
	/// Null until a fiscal link value first arrives, so that first value never counts as a
	/// transition to closed.
	/// </summary>
	private bool? _lastFiscalLinkClosed;

	/// <summary>
	/// Replaceable clock used for the membership and renewal day counts.
	/// </summary>
	internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

	/// <summary>
	/// After a trial expires the band stays visible even when the app is no longer accessible.
	/// </summary>
	public bool ShowTrialBand => IsTrial && (IsAccessible || State == LicenseStateCode.TrialExpired);

	/// <summary>Band'in üst şeridindeki deneme metni.</summary>
	public string? TrialBandText => TrialRules.TrialBandText(TrialDaysLeft, State == LicenseStateCode.TrialExpired);

	public bool TrialBandUrgent => TrialRules.IsTrialUrgent(TrialDaysLeft, State == LicenseStateCode.TrialExpired);

	public bool CanManage => IsOperational && !IsRestricted;

	/// <summary>
	/// Advanced reports stay allowed until a status DTO has supplied the capability.
	/// </summary>
	public bool CanAdvancedReport => IsOperational && !IsRestricted && (_advancedReport ?? true);

	/// <summary>
	/// With no grace count the text is built as if one day remains.
	/// </summary>
	public string GraceBandText => TrialRules.GraceBandText(GraceDaysLeft ?? 1);

	private (RenewalNoticeKind Kind, int? Days) RenewalNotice => DealerLicenseRules.Notice(RenewalDaysLeft);

	public string RenewalBandText
	{
		get
		{
			if (!UsesRenewal)
			{
				return TrialRules.RenewalBandText(MembershipDaysLeft ?? 0);
			}

			return DealerLicenseRules.BandText(RenewalNotice.Kind, Renewal!, RenewalDaysLeft ?? 0);
		}
	}

	/// <summary>
	/// A null count never matches the pattern, so a missing value is never urgent; 7 days left is
	/// urgent, 8 is not.
	/// </summary>
	public bool RenewalBandUrgent => UsesRenewal
		? RenewalDaysLeft is <= 7
		: MembershipDaysLeft is <= 7;

	public void DismissFiscalLinkNotice() => _ui.Post(ClearFiscalLinkNotice);

	/// <summary>
	/// Only the four given values are set; IsTrial, modules and day counts other than grace are
	/// left alone. Non-operational states outside the listed ones leave IsAccessible and
	/// CanCloseOut as they were.
	/// </summary>
	public void Update(LicenseStateCode state, string? message, bool isOperational, bool isRestricted)
		=> _ui.Post(() =>
		{
			State = state;
			Message = DealerLicenseRules.HidePrices(message);
			IsOperational = isOperational;
			IsRestricted = isRestricted;

			if (state == LicenseStateCode.TrialExpired)
			{
				IsAccessible = true;
			}
			else if (isOperational)
			{
				IsAccessible = true;
				CanCloseOut = false;
			}
			else if (state is LicenseStateCode.NotActivated or LicenseStateCode.Invalid or LicenseStateCode.Revoked)
			{
				IsAccessible = false;
				CanCloseOut = true;
			}

			if (state != LicenseStateCode.SubscriptionGrace)
			{
				GraceDaysLeft = null;
			}

			Recompute();
		});

	/// <summary>
	/// Unlike the status overload, this leaves Modules, LicenseId, MembershipDaysLeft,
	/// RecipeCostLocked and the advanced-report capability untouched.
	/// </summary>
	public void Update(LicenseSummaryDto summary)
		=> _ui.Post(() =>
		{
			State = summary.State;
			Message = DealerLicenseRules.HidePrices(summary.Message);
			IsOperational = summary.IsOperational;
			IsRestricted = summary.IsRestricted;
			IsTrial = summary.IsTrial;
			TrialDaysLeft = summary.TrialDaysLeft;
			GraceDaysLeft = summary.GraceDaysLeft;
			CanCloseOut = summary.CanCloseOut;
			IsAccessible = summary.IsAccessible;
			if (summary.PurchaseUrl is not null)
			{
				PurchaseUrl = summary.PurchaseUrl;
			}

			ApplyFiscalLinkNotice(summary.FiscalLinkClosed);

			FiscalDeviceWarning = summary.FiscalDeviceWarning;
			// The device counts as closed only when there is a device warning and the link is
			// closed.
			FiscalDeviceClosed = summary.FiscalDeviceWarning is not null && summary.FiscalLinkClosed;
			IsFreePlan = summary.IsFreePlan;
			PlanNotice = summary.IsFreePlan ? DealerLicenseRules.HidePrices(summary.PlanNotice) : null;
			ApplyRenewalTransient(summary.Renewal);
			Recompute();
		});

	private bool? _advancedReport;

	public void Update(LicenseStatusDto status)
		=> _ui.Post(() =>
		{
			_advancedReport = status.Capabilities.CanAdvancedReport;
			Modules = status.Modules.Select(m => m.Module).ToHashSet();
			State = status.State;
			Message = DealerLicenseRules.HidePrices(status.Message);
			IsOperational = status.IsOperational;
			IsRestricted = status.IsRestricted;
			IsTrial = status.IsTrial;
			TrialDaysLeft = status.TrialDaysLeft;
			GraceDaysLeft = status.GraceDaysLeft;
			// Close-out mode applies only when closing out is the sole capability, with no selling
			// and no data viewing.
			CanCloseOut = status.Capabilities.CanCloseOut && !status.Capabilities.CanSell && !status.Capabilities.CanViewData;
			IsAccessible = status.Capabilities.CanSell || status.Capabilities.CanViewData;
			PurchaseUrl = status.PurchaseUrl;
			LicenseId = status.LicenseId;
			// Null for trials, a missing expiry, or an expiry already past. Otherwise it is
			// rounded up: an expiry 2.1 days away gives 3.
			MembershipDaysLeft = status.IsTrial || status.ExpiresAt is not { } exp || exp <= UtcNow()
				? null
				: (int)Math.Ceiling((exp - UtcNow()).TotalDays);

			if (status.FiscalLink is { } fiscalLink)
			{
				ApplyFiscalLinkNotice(fiscalLink.Closed);
			}

			FiscalDeviceWarning = status.FiscalLink?.Device?.Warning;
			FiscalDeviceClosed = status.FiscalLink?.Device?.Closed == true;
			IsFreePlan = status.Plan is not null;
			PlanNotice = status.Plan?.OrderLimitExceeded == true ? DealerLicenseRules.HidePrices(status.Plan.Notice) : null;
			// A missing package leaves recipe costs unlocked; only an explicit false locks them.
			RecipeCostLocked = status.Package is { RecipeCost: false };
			ApplyRenewalTransient(status.Renewal);
			Recompute();
		});

	/// <summary>
	/// Sets SalesLocked, which Recompute reads to choose Blocker, so both Update overloads call
	/// this before Recompute.
	/// </summary>
	private void ApplyRenewalTransient(LicenseRenewalDto? renewal)
	{
		SalesLocked = DealerLicenseRules.IsSalesLocked(renewal);
		RenewalDaysLeft = DealerLicenseRules.DaysLeft(renewal?.RenewsAt, UtcNow());
		Renewal = renewal;
	}

	/// <summary>
	/// A notice appears only on a change from a known open link to closed. A repeated closed report
	/// keeps any dismissal, and reopening clears the notice.
	/// </summary>
	private void ApplyFiscalLinkNotice(bool closed)
	{
		if (_lastFiscalLinkClosed == false && closed)
		{
			FiscalLinkNotice = "";
		}

		if (!closed)
		{
			FiscalLinkNotice = null;
		}

		_lastFiscalLinkClosed = closed;
		FiscalLinkClosed = closed;
	}

	/// <summary>
	/// A trial in Unknown or Valid state shows no band. The notifications cover the computed
	/// properties, which would otherwise never refresh.
	/// </summary>
	private void Recompute()
	{
		bool none = IsTrial && State is LicenseStateCode.Unknown or LicenseStateCode.Valid;
		Band = none ? LicenseBand.None : LicenseDisplay.BandOf(State, IsOperational, IsRestricted);
		BandText = LicenseDisplay.BandText(Band, Message);
		// Sales lock outranks the blocker derived from state and accessibility.
		Blocker = SalesLocked ? LicenseBlockerKind.SalesLocked : TrialRules.BlockerOf(State, IsAccessible, CanCloseOut);
		OnPropertyChanged(nameof(ShowBand)); OnPropertyChanged(nameof(ShowTrialBand));
		OnPropertyChanged(nameof(TrialBandText)); OnPropertyChanged(nameof(TrialBandUrgent));
		OnPropertyChanged(nameof(GraceBandText));
		OnPropertyChanged(nameof(RenewalBandText)); OnPropertyChanged(nameof(RenewalBandUrgent));
		OnPropertyChanged(nameof(CanManage)); OnPropertyChanged(nameof(CanAdvancedReport)); OnPropertyChanged(nameof(CraftFiscalRestricted));
	}

	/// <summary>
	/// Each case skips if the current state already reflects the error. Unknown codes are ignored,
	/// and a null detail falls back to the current message.
	/// </summary>
	public void ObserveError(string code, string? detail)
	{
		switch (code)
		{
			case ErrorCodes.OpNotAllowed:
				if (IsRestricted)
				{
					break;
				}

				// Marks the client operational but restricted; an Unknown state is turned into
				// Blocked.
				Update(State == LicenseStateCode.Unknown ? LicenseStateCode.Blocked : State, detail ?? Message, isOperational: true, isRestricted: true);
				break;
			case ErrorCodes.Forbidden:
				if (IsOperational)
				{
					// Selling is withdrawn while the restricted flag is kept; Unknown or Valid
					// becomes SalesBlocked.
					Update(State is LicenseStateCode.Unknown or LicenseStateCode.Valid ? LicenseStateCode.SalesBlocked : State, detail ?? Message, isOperational: false, isRestricted: IsRestricted);
				}

				break;
			case ErrorCodes.TrialExpired:
				if (State != LicenseStateCode.TrialExpired)
				{
					// Posted before the Update so that, if the dispatcher runs posts in order, its
					// Recompute already sees IsTrial as true.
					_ui.Post(SwitchToTrial);
					Update(LicenseStateCode.TrialExpired, detail ?? Message, isOperational: false, isRestricted: false);
				}

				break;
			case ErrorCodes.TrialNotStarted:
				if (State != LicenseStateCode.NotActivated)
				{
					Update(LicenseStateCode.NotActivated, detail ?? Message, isOperational: false, isRestricted: false);
				}

				break;
		}
	}

	private void ClearFiscalLinkNotice() => FiscalLinkNotice = null;

	private void SwitchToTrial() => IsTrial = true;
}
