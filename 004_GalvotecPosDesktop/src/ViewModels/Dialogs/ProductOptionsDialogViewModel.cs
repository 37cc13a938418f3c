/*
 * Drives the add-product dialog. It builds portion, modifier-group and quick-note options from a
 * product and the menu, then preselects defaults from the previous choice. Recalc keeps the unit
 * price, line total and validity current whenever a portion, option, open-price keypad or quantity
 * changes. The _syncing and _notesSyncing flags stop handlers from re-entering while they adjust
 * sibling options. Accept revalidates, sets Error on failure, or otherwise closes with an
 * AddLineRequest. CurrentChoice captures the selection that can be remembered for next time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Ürün = kart. Portion seç → modifier grupları aynı ekranda → miktar → ekle.
/// </summary>
public sealed partial class ProductOptionsDialogViewModel : DialogViewModel<AddLineRequest>
{
    /// <summary>
    /// Opens with a starting quantity of 1 through a default launch.
    /// </summary>
    public ProductOptionsDialogViewModel(ProductDto product, MenuIndex menu)
        : this(product, menu, new ProductOptionsLaunch(1m)) { }

    /// <summary>Açık fiyat tuş takımı.</summary>
    public KeypadModel OpenPrice { get; } = new(allowDecimal: true, maxLength: 10, maxDecimals: 2);

    /// <summary>Hızlı not çipleri — hazır notların ilk 6'sı.</summary>
    public IReadOnlyList<NotePresetOption> QuickNotes { get; }

    public ProductOptionsDialogViewModel(ProductDto product, MenuIndex menu, ProductOptionsLaunch launch)
        : base(product.Name)
    {
        Product = product;
        _last = launch.LastChoice;
        // Portions are ordered by SortOrder so that the first one is the fallback default below.
        Portions = product.Portions.OrderBy(p => p.SortOrder).Select(p => new PortionOption(p)).ToList();
        // Each group receives Recalc as its callback.
        Groups = menu.GroupsOf(product).Select(g => new ModifierGroupOption(g, Recalc)).ToList();
        QuickNotes = SalesTexts.NotePresets
            .Take(6)
            .Select(text => new NotePresetOption(text))
            .ToList();

        // Varsayılan: geçen seferki boyut, yoksa ilk boyut.
        var lastPortionId = _last?.PortionId;
        // pre stays null when there is no last choice, it has no PortionId, or that portion is no
        // longer on the product; initial then falls back to the first portion, or to none if the
        // product has no portions.
        var pre = lastPortionId is { } lp ? Portions.FirstOrDefault(p => p.Portion.Id == lp) : null;
        var initial = pre ?? Portions.FirstOrDefault();
        // This runs before the PropertyChanged handlers are attached, so it bypasses
        // OnPortionChanged and cannot auto-accept.
        if (initial != null) initial.IsSelected = true;

        // Zorunlu grup için garson düşünmeden: tek seçenekse otomatik.
        // Tekli + zorunlu → geçen seferki seçim ön-işaretlenir ve hatırlatma olarak gösterilir.
        foreach (var g in Groups.Where(g => g.IsRequired))
        {
            // A required group with exactly one option gets it selected outright; otherwise a
            // single-select group pre-marks the first option found in the last choice's
            // ModifierIds.
            if (g.Options.Count == 1) g.Options[0].IsSelected = true;
            else if (g.IsSingle && _last is not null)
            {
                var remembered = g.Options.FirstOrDefault(o => _last.ModifierIds.Contains(o.Modifier.Id));
                if (remembered is not null)
                {
                    remembered.IsSelected = true;      // ön-işaret
                    g.IsRemembered = true;
                }
            }
        }

        // Handlers are attached only after the defaults are set; the sender is cast back to the
        // option that raised the event.
        foreach (var portion in Portions)
            portion.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PortionOption.IsSelected))
                    OnPortionChanged((PortionOption)_);
            };
        foreach (var preset in QuickNotes)
            preset.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(NotePresetOption.IsSelected))
                    OnQuickNoteToggled((NotePresetOption)_);
            };
        // Any keypad property change reprices the line, so typing an open price updates the totals
        // immediately.
        OpenPrice.PropertyChanged += (_, _) => Recalc();
        // The quantity is clamped to the same 1–999 range that Increase and Decrease keep; for
        // example, 0 becomes 1 and 1500 becomes 999.
        Quantity = System.Math.Clamp(launch.Quantity, 1m, 999m);
        LastChoiceText = BuildLastChoiceText();

        // This call is needed because a launch quantity of 1 equals the field default, so the
        // setter raises no change and OnQuantityChanged never runs.
        Recalc();
        // Set last so that no portion change during construction can trigger the portion-only
        // auto-accept.
        _initialized = true;
    }

    public ProductDto Product { get; }
    public IReadOnlyList<PortionOption> Portions { get; }
    public IReadOnlyList<ModifierGroupOption> Groups { get; }

    public bool HasPortions => Portions.Count > 1;
    public bool IsOpenPrice => Product.IsOpenPrice;
    /// <summary>
    /// When size is the only choice to make, picking a portion completes the dialog (see
    /// OnPortionChanged).
    /// </summary>
    public bool IsPortionOnly => HasPortions && Groups.Count == 0 && !IsOpenPrice;
    public string? LastChoiceText { get; }
    public bool HasLastChoice => LastChoiceText != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity = 1m;

    [ObservableProperty]
    private string _note = string.Empty;

    /// <summary>
    /// The format shows up to three decimals with no trailing zeros, so 2 reads as "2".
    /// </summary>
    public string QuantityText => Quantity.ToString("0.###", Money.Turkish);

    [ObservableProperty]
    private decimal _unitPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddText))]
    private decimal _lineTotal;

    [ObservableProperty]
    private bool _canConfirm;

    [ObservableProperty]
    private string? _missingText;

    public string AddText => Quantity == 1m
        ? $"Ekle · {Money.Format(LineTotal)}"
        : $"{QuantityText} ekle · {Money.Format(LineTotal)}";

    /// <summary>Geçen seferki seçim.</summary>
    private readonly ProductChoice? _last;
    private readonly bool _initialized;   // kurulum bitti mi — otomatik ekle korumasi
    private bool _syncing;
    private bool _notesSyncing;

    /// <summary>
    /// AddText is raised explicitly because it depends on Quantity and LineTotal may not change,
    /// for example when the price is zero.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        Recalc();
        OnPropertyChanged(nameof(AddText));
    }

    partial void OnNoteChanged(string value)
    {
        // While chips are being synced, OnQuickNoteToggled returns early so that it does not
        // rewrite the note being parsed; each chip ends up selected only if its text is one of the
        // note's parts, compared case-insensitively.
        _notesSyncing = true;
        var parts = NoteText.Parts(value);
        foreach (var preset in QuickNotes)
            preset.IsSelected = parts.Contains(preset.Text, StringComparer.CurrentCultureIgnoreCase);
        _notesSyncing = false;
    }

    private void OnPortionChanged(PortionOption changed)
    {
        // Deselecting the other portions raises their own events, which return here without doing
        // anything.
        if (_syncing) return;
        _syncing = true;
        // These steps give radio behaviour: selecting one portion clears the rest, and clearing
        // the only selected portion reselects it, so at most one is ever selected.
        if (changed.IsSelected)
            foreach (var p in Portions.Where(p => p != changed)) p.IsSelected = false;
        else if (!Portions.Any(p => p.IsSelected))
            changed.IsSelected = true;     // seçimi boşaltırken geri al
        _syncing = false;
        Recalc();
        // Auto-accept fires only after construction, only for portion-only products, and only on a
        // selection.
        if (_initialized && IsPortionOnly && changed.IsSelected) Accept();
    }

    private void OnQuickNoteToggled(NotePresetOption preset)
    {
        if (_notesSyncing) return;
        // Setting Note triggers OnNoteChanged, which resyncs every chip against the updated text.
        Note = NoteText.Toggle(Note, preset.Text, preset.IsSelected);
    }

    [RelayCommand]
    private void Increase() => Quantity = System.Math.Min(999m, Quantity + 1m);

    [RelayCommand]
    private void Decrease() => Quantity = System.Math.Max(1m, Quantity - 1m);

    [RelayCommand]
    private void ApplyLastChoice()
    {
        if (_last == null) return;
        // The flag keeps the reselection from triggering OnPortionChanged and its auto-accept; if
        // the remembered portion is gone, the current one stays.
        _syncing = true;
        if (_last.PortionId is { } pid && Portions.FirstOrDefault(p => p.Portion.Id == pid) is { } portion)
            foreach (var p in Portions) p.IsSelected = p == portion;
        _syncing = false;

        foreach (var group in Groups)
        {
            // Options outside the last choice are cleared before the remembered ones are set,
            // which leaves each group matching the last choice as far as its options still exist.
            foreach (var option in group.Options.Where(o => o.IsSelected && !_last.ModifierIds.Contains(o.Modifier.Id)))
                option.IsSelected = false;
            foreach (var option in group.Options.Where(o => !o.IsSelected && _last.ModifierIds.Contains(o.Modifier.Id)))
                option.IsSelected = true;
            group.ClearRemembered();
        }
        Recalc();
    }

    private string? BuildLastChoiceText()
    {
        if (_last == null) return null;
        var parts = new List<string>();
        // The portion name is listed only when there is a real size choice; the result is null
        // when nothing from the last choice still exists.
        if (HasPortions && _last.PortionId is { } pid &&
            Portions.FirstOrDefault(p => p.Portion.Id == pid) is { } portion)
            parts.Add(portion.Name);
        foreach (var option in Groups.SelectMany(g => g.Options)
                     .Where(o => _last.ModifierIds.Contains(o.Modifier.Id)))
            parts.Add(option.IsRemove ? "ÇIKAR: " + option.Name : option.Name);
        return parts.Count == 0 ? null : "Geçen sefer: " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Missing text follows this order: first the first invalid group, then a missing open price.
    /// For example, a required group with MinSelect 2 and 1 selected shows "Name · 1 seçin"; other
    /// invalid states show the group's RuleText.
    /// </summary>
    private void Recalc()
    {
        var portion = Portions.FirstOrDefault(p => p.IsSelected)?.Portion;
        var mods = Groups.SelectMany(g => g.Options).Where(o => o.IsSelected)
            .Select(o => o.Modifier);
        // The keypad value counts only for open-price products; otherwise null is passed.
        var open = IsOpenPrice ? OpenPrice.Value : (decimal?)null;
        UnitPrice = MenuIndex.UnitPrice(Product, portion, mods, open);
        LineTotal = MenuIndex.LineTotal(UnitPrice, Quantity);

        var invalidGroup = Groups.FirstOrDefault(g => !g.IsValid);
        MissingText = invalidGroup != null
            ? invalidGroup.Name + " · " + (invalidGroup.IsRequired && invalidGroup.SelectedCount < invalidGroup.Group.MinSelect
                ? $"{invalidGroup.Group.MinSelect - invalidGroup.SelectedCount} seçin"
                : invalidGroup.RuleText)
            : IsOpenPrice ? OpenPrice.Value is > 0 ? null : Resources.Strings.Options_OpenPriceRequired
            : null;
        CanConfirm = invalidGroup == null && (!IsOpenPrice || OpenPrice.Value is > 0);
        foreach (var group in Groups) group.NotifyValidity();
        // A stale Error from a failed Accept is cleared once the selection becomes valid.
        if (Error != null && CanConfirm) Error = null;
    }

    /// <summary>Seçimlerden geçen-sefer adayı (boyut + işaretli modifier'lar).</summary>
    public ProductChoice CurrentChoice()
    {
        // Reads the selection the same way Recalc and Accept do; the portion id is null when
        // nothing is selected.
        var portion = Portions.FirstOrDefault(p => p.IsSelected)?.Portion;
        var mods = Groups.SelectMany(g => g.Options).Where(o => o.IsSelected)
            .Select(o => o.Modifier.Id).ToList();
        return new ProductChoice(portion?.Id, mods);
    }

    public override void Accept()
    {
        // Recalc runs first so validation uses current state; a group error takes precedence over
        // a missing open price.
        Recalc();
        var invalidGroup = Groups.FirstOrDefault(g => !g.IsValid);
        if (invalidGroup != null)
        {
            Error = string.Format(Resources.Strings.Options_GroupInvalid, invalidGroup.Name, invalidGroup.RuleText);
            return;
        }
        if (IsOpenPrice && OpenPrice.Value is not > 0)
        {
            Error = Resources.Strings.Options_OpenPriceRequired;
            return;
        }

        var chosenPortion = Portions.FirstOrDefault(p => p.IsSelected)?.Portion;
        var mods = Groups.SelectMany(g => g.Options)
            .Where(o => o.IsSelected)
            .Select(o => o.Modifier.Id)
            .ToList();

        // A whitespace-only note is sent as null and other notes are trimmed; OpenPrice is sent
        // only for open-price products.
        Close(new AddLineRequest
        {
            ProductId = Product.Id,
            PortionId = chosenPortion?.Id,
            Quantity = Quantity,
            ModifierIds = mods,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            OpenPrice = IsOpenPrice ? OpenPrice.Value : null,
        });
    }

    /// <summary>
    /// Typed text reaches the keypad only for open-price products; otherwise it is reported as
    /// unhandled.
    /// </summary>
    public override bool HandleText(string text)
        => IsOpenPrice && OpenPrice.HandleText(text);

    public override bool HandleKey(Key key)
    {
        // Plus and minus keys always adjust the quantity; Backspace goes to the keypad only for
        // open-price products, and every other key falls through to the base dialog.
        if (key is Key.OemPlus or Key.Add) { Increase(); return true; }
        if (key is Key.OemMinus or Key.Subtract) { Decrease(); return true; }
        if (IsOpenPrice && key == Key.Back) { OpenPrice.HandleKey(key); return true; }
        return base.HandleKey(key);
    }
}
