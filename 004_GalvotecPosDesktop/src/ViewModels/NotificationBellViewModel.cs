using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// The title-bar bell's state. A pure aggregate: <c>Collect</c>
/// composes the notices from the existing owners (printers, cash
/// differences, recovery queue), and this VM derives the badge, the list
/// and the open/hint state from whatever it returns.
///
/// <para>Only actionable items count toward the badge; information items
/// ride along in the list greyed out without bumping it — printing the
/// receipt a second time is legitimate, so such an item never decays.</para>
///
/// <para>Tills count their difference items from zero; everything else
/// re-derives its count from its owner on refresh, which makes a spent
/// contact discharge on its own. The two read differently
/// and both are right: a till is allowed exactly one notice,
/// and it is that merge that lets a closed till's notice be cleared.</para>
///
/// <para><b>Blame rule.</b> A print item's dismiss expresses that the
/// accountability is established by other means, not merely that the list
/// should shrink — so this VM does not mint a reason string. It forwards
/// the source's <see cref="NotificationItem.DismissParameter"/>, which
/// carries the job id on the floor and the accept gesture in the kitchen,
/// and the printer's active state participates in the hash: a dismissal
/// covers one problem until the printer is healthy again, never forever.</para>
///
/// <para><b>Real dismiss.</b> A dismissed item disappears and stays gone
/// until its state genuinely changes; an info item takes that same gesture
/// for the cash notice the user has read — seen key per notice, not per
/// till, because the notice names a till rather than one opening of it.</para>
/// </summary>
public sealed partial class NotificationBellViewModel : ObservableObject
{
    public const int BadgeMax = 9;

    private readonly Func<IReadOnlyList<NotificationItem>> _collect;
    private readonly IBellPreferences _prefs;
    private readonly Func<bool> _resolvable;

    public ObservableCollection<NotificationItem> Items { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText), nameof(HasBadge))]
    private int _actionableCount;

    /// <summary>The badge's tail: "123"→"9+"; null when there is nothing
    /// to show.</summary>
    public string? BadgeText => ActionableCount <= 0 ? null
        : ActionableCount <= BadgeMax ? ActionableCount.ToString(Money.Turkish)
        : BadgeMax + "+";

    public bool HasBadge => ActionableCount > 0;
    public bool IsEmpty => Items.Count == 0;

    [ObservableProperty] private bool _isOpen;

    [ObservableProperty] private bool _showFirstUseHint;

    /// <summary>False once this owner can no longer read its printers (the
    /// customer display reads a terminal-side mirror instead) — an
    /// absent source reads as nothing pending, never as "all clear".</summary>
    private bool _hintAllowed = true;

    public bool HintAllowed
    {
        get => _hintAllowed;
        set
        {
            // An unchanged value returns early, so setting it repeatedly never triggers a
            // re-collect.
            if (_hintAllowed == value) return;
            _hintAllowed = value;
            // Disallowing hides the hint at once. Allowing it re-runs Refresh so a pending hint
            // can appear.
            if (!value) { ShowFirstUseHint = false; return; }
            Refresh();
        }
    }

    /// <summary>Keys of items the user has dismissed, mapped to the state
    /// they were dismissed at. An entry only suppresses
    /// while that state still holds; anything worse resurfaces. An
    /// information entry stays keyed by kind — its <c>seenKey</c> carries
    /// the notice identity and speaks only for the same notice.</summary>
    private readonly System.Collections.Generic.Dictionary<string, (int count, string seenKey)> _hidden =
        new(StringComparer.Ordinal);

    public NotificationBellViewModel(
        Func<IReadOnlyList<NotificationItem>> collect,
        IBellPreferences prefs,
        Func<bool>? resolvable = null)
    {
        _collect = collect;
        _prefs = prefs;
        // Without a resolvability check, the source is treated as always readable, so stale
        // dismissals are always pruned.
        _resolvable = resolvable ?? (() => true);
    }

    private bool IsHidden(NotificationItem item)
    {
        if (!_hidden.TryGetValue(item.Kind, out var remembered)) return false;
        // An entry is dropped as soon as the count rises or, for an item not from a summary, its
        // seen key differs. Either means a new state, so the item shows again and a later dismiss
        // records afresh.
        if (item.Count > remembered.count || (!item.FromSummary && item.SeenKey != remembered.seenKey))
        {
            _hidden.Remove(item.Kind);
            return false;
        }
        // A fell count takes its place: "5, dismissed" then means five
        // dismissed jobs, not five jobs of which one is suppressed.
        if (item.Count < remembered.count)
            _hidden[item.Kind] = (item.Count, remembered.seenKey);
        return true;
    }

    /// <summary>Re-collect and rebuild only when the list actually changed —
    /// the aggregate lives and dies by its subscriptions, and rebuilding on
    /// an unchanged list would only churn the list view.</summary>
    public void Refresh()
    {
        var collected = _collect();
        // Pruning runs only while the source can be read. An unreadable source may return an empty
        // list, and pruning against that would wipe every dismissal at once.
        if (_resolvable())
            // A condition that healed discharges its dismissal
            // — each shape for its own reason: a till's state holds firm
            // across openings and walkaways, so what heals it is its own
            // condition clearing (gone from the list); the rest must not
            // carry a wordless dismissal into the state that recurs later.
            foreach (var kind in _hidden.Keys.Where(k => collected.All(i => i.Kind != k)).ToList())
                _hidden.Remove(kind);
        // The collection index is captured before sorting so that items of equal severity keep the
        // order the collector gave them.
        var next = collected
            .Where(i => !IsHidden(i))
            .Where(i => !i.IsInfo || !_prefs.IsSeen(i.SeenKey))
            .Select((item, index) => (item, index))
            .OrderByDescending(x => x.item.Severity)
            .ThenBy(x => x.index)
            .Select(x => x.item)
            .ToList();

        // Lists are compared by Identity alone, so an item whose identity is unchanged keeps its
        // row even if other fields differ.
        if (!next.Select(i => i.Identity).SequenceEqual(Items.Select(i => i.Identity)))
        {
            Items.Clear();
            foreach (var item in next) Items.Add(item);
            OnPropertyChanged(nameof(IsEmpty));
        }

        // The badge sums counts rather than rows. For example, counts 3 and 4 give 7 ("7"), and 12
        // in total shows "9+". Info items never contribute.
        ActionableCount = next.Where(i => !i.IsInfo).Sum(i => i.Count);

        // The hint is raised only while the bell is closed, never once it has been shown, and
        // never when hints are disallowed.
        if (next.Count > 0 && !_prefs.HintShown && !IsOpen && HintAllowed)
            ShowFirstUseHint = true;
        if (next.Count == 0) ShowFirstUseHint = false;
        // An empty list closes the popup, so it cannot stay open showing nothing.
        if (next.Count == 0 && IsOpen) IsOpen = false;
    }

    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    [RelayCommand]
    private void Close() => IsOpen = false;

    /// <summary>Volunteering the bell dismisses its first-use notice too
    /// — a why that trails the thing it explains by a couple
    /// of seconds points at nothing while the answer sits open. The press
    /// names which answer: as a Show action it lets go.</summary>
    partial void OnIsOpenChanged(bool value)
    {
        if (value) AcknowledgeHint();
    }

    [RelayCommand]
    private void AcknowledgeHint()
    {
        ShowFirstUseHint = false;
        if (!_prefs.HintShown) _prefs.MarkHintShown();
    }

    [RelayCommand]
    private void Run(NotificationAction action)
    {
        if (action is null) return;
        // The popup is closed before the action runs and refreshed afterwards, so the list
        // reflects whatever the action changed.
        IsOpen = false;
        if (action.Command.CanExecute(action.Parameter)) action.Command.Execute(action.Parameter);
        Refresh();
    }

    [RelayCommand]
    private void Dismiss(NotificationItem item)
    {
        if (item is null || !item.CanDismiss) return;
        if (item.IsInfo) _prefs.MarkSeen(item.SeenKey);
        // The dismissal is recorded before the dismiss command runs, so the closing Refresh
        // already treats the item as hidden. Keying by Kind allows one remembered dismissal per
        // kind.
        _hidden[item.Kind] = (item.Count, item.SeenKey);
        if (item.DismissCommand is { } command && command.CanExecute(item.DismissParameter))
            command.Execute(item.DismissParameter);
        Refresh();
    }
}
