/*
 * Edits a reservation's pre-order: one guest slot per person, numbered from 1, plus a shared
 * Common slot; an optional set menu whose items are copied into every guest slot; a kitchen lead
 * time; a note; and a deposit. InitializeAsync loads the menu snapshot, the set menus, the
 * reservation and any existing pre-order, and Apply spreads that pre-order across the slots.
 * Editing commands change slot lines and then call Recalc so the estimated total refreshes, and
 * PartySize changes resize the slots through SyncSlots. SaveAsync first stores a changed party
 * size on the reservation, then sends BuildRequest, asking for approval if the server demands it.
 * The Saved DTO drives the lock, deposit and kitchen state, and once the pre-order is transferred
 * the editing commands return early.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Rezervasyon ön siparişi: set menü + kişi başı ve ortak ürünler + kapora.</summary>
public sealed partial class PreOrderDialogViewModel : DialogViewModel<bool>
{
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    private readonly Guid _reservationId;
    /// <summary>
    /// Party size as stored on the reservation; SaveAsync compares PartySize against it to decide
    /// whether the reservation itself must be re-saved.
    /// </summary>
    private int _originalParty;
    /// <summary>
    /// Set only while Apply assigns SelectedSetMenu, so the change handler skips refilling slots
    /// from the menu template.
    /// </summary>
    private bool _applyingMenu;

    public ObservableCollection<PreOrderSlotViewModel> Slots { get; } = new();
    public ObservableCollection<SetMenuDto> SetMenus { get; } = new();

    [ObservableProperty] private int _partySize;
    [ObservableProperty] private SetMenuDto? _selectedSetMenu;
    public IReadOnlyList<int> KitchenLeadPresets { get; } = [15, 30, 45, 60, 90];
    [ObservableProperty] private int _kitchenLeadMinutes = 30;
    [ObservableProperty] private PreOrderSlotViewModel? _selectedSlot;

    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private bool _printPrepTicket;
    [ObservableProperty] private string _depositText = string.Empty;
    /// <summary>
    /// Last pre-order returned by the server; OnSavedChanged re-raises every property derived from
    /// it.
    /// </summary>
    [ObservableProperty] private ReservationPreOrderDto? _saved;
    /// <summary>Kayıtlı rezervasyon zamanı; mutfak gönderim saatini hesaplamak için.</summary>
    [ObservableProperty] private DateTimeOffset? _reservedFor;

    public PreOrderDialogViewModel(IPosApi api, IDialogService dialogs, Guid reservationId, int partySize, string customerName)
        : base($"Ön sipariş · {customerName}")
    {
        _api = api;
        _dialogs = dialogs;
        _reservationId = reservationId;
        _originalParty = partySize;
        // Assigns the backing field, so OnPartySizeChanged does not fire; SyncSlots is called
        // explicitly instead. For example, 0 becomes 1 and 120 becomes 99.
        _partySize = Math.Clamp(partySize, 1, 99);
        Picker = new ProductPickerViewModel(AddProductAsync);
        // A null slot number marks the shared slot; its lines are sent without a slot number and
        // never receive set-menu items.
        Common = new PreOrderSlotViewModel(null);
        // No set menu is selected yet, so the new guest slots start empty.
        SyncSlots();
        Select(Slots.FirstOrDefault() ?? Common);
    }

    public ProductPickerViewModel Picker { get; }
    public PreOrderSlotViewModel Common { get; }
    /// <summary>
    /// Builds a new one-element array around Common on each read.
    /// </summary>
    public IReadOnlyList<PreOrderSlotViewModel> CommonSlots => new[] { Common };
    public bool HasSetMenu => SelectedSetMenu is not null;
    /// <summary>Kayıtlı ve iade edilmemiş kapora.</summary>
    public PreOrderDepositDto? Deposit => Saved?.Deposit is { Refunded: false } d ? d : null;
    /// <summary>
    /// A deposit can be taken only when no active deposit exists and the pre-order is not yet
    /// transferred.
    /// </summary>
    public bool CanTakeDeposit => Deposit is null && !IsLocked;

    /// <summary>
    /// Applied deposits show amount, applied part and remainder; unapplied ones show amount and
    /// time taken. Both append a hint when money remains but the server does not allow a refund
    /// yet.
    /// </summary>
    public string? DepositInfo =>
        Deposit is not { } d
            ? null
            : d.Applied
                ? string.Format(Domain.Money.Turkish, "Kapora {0} · adisyona düşülen {1} · kalan {2}",
                    Domain.Money.Format(d.Amount), Domain.Money.Format(d.AppliedAmount), Domain.Money.Format(d.Remaining))
                    + (d.Remaining > 0m && !d.CanRefund ? " · Kalan kapora adisyon kapanınca iade edilebilir." : string.Empty)
                : string.Format(Domain.Money.Turkish, "Kapora alındı: {0} ({1})",
                    Domain.Money.Format(d.Amount), d.TakenAt.ToLocalTime().ToString("dd.MM HH:mm", Domain.Money.Turkish))
                    + (d.Remaining > 0m && !d.CanRefund ? " · Kalan kapora adisyon kapanınca iade edilebilir." : string.Empty);
    /// <summary>
    /// A refund needs both server permission and a positive remainder; a fully applied deposit
    /// cannot be refunded.
    /// </summary>
    public bool CanRefundDeposit => Deposit is { } d && d.CanRefund && d.Remaining > 0m;
    public bool CanTransfer => Saved?.CanTransfer ?? false;

    /// <summary>Adisyona aktarılmış ön sipariş artık buradan değiştirilmez.</summary>
    public bool IsLocked => Saved?.TransferredAt is not null;

    /// <summary>
    /// Priority is locked, then already sent, then the computed send time. For example, a
    /// reservation at 20:00 with a 30-minute lead shows 19:30. It is empty when no reservation time
    /// is known.
    /// </summary>
    public string? KitchenInfo => IsLocked ? "Adisyona aktarıldı; değişiklikler adisyondan yapılır."
        : Saved?.KitchenTicketSentAt is { } sent
            ? string.Format(Domain.Money.Turkish, "Mutfağa gönderildi ({0}). Değişiklik yetkili onayı ister.", sent.ToLocalTime().ToString("HH:mm", Domain.Money.Turkish))
            : ReservedFor is { } rf
                ? string.Format(Domain.Money.Turkish, "Mutfağa {0}'da otomatik sipariş fişi gider.", rf.AddMinutes(-KitchenLeadMinutes).ToLocalTime().ToString("HH:mm", Domain.Money.Turkish))
                : string.Empty;

    /// <summary>
    /// With a set menu, each guest slot holding any set line is charged the per-person price, and
    /// only the other lines add their list price. For example, 3 such slots at 500 plus a Common
    /// line of 2 × 40 gives 1580. Without a set menu, set lines are priced individually. Each line
    /// is rounded with Money.Round before summing.
    /// </summary>
    public decimal EstimatedTotal =>
        (SelectedSetMenu is { } menu ? Slots.Count(s => s.Lines.Any(l => l.FromSetMenu)) * menu.PerPersonPrice : 0m)
        + AllSlots.SelectMany(s => s.Lines)
            .Where(l => !l.FromSetMenu || SelectedSetMenu is null)
            .Sum(l => Money.Round(l.ListUnitPrice * l.Quantity));

    public string EstimatedTotalText => Money.Format(EstimatedTotal);

    /// <summary>
    /// Guest slots in number order, with Common last.
    /// </summary>
    public IEnumerable<PreOrderSlotViewModel> AllSlots => Slots.Append(Common);

    public async Task InitializeAsync()
    {
        try
        {
            // Started without awaiting so the snapshot downloads while the set menus and the
            // reservation are fetched, then awaited below.
            var menuTask = _api.GetMenuSnapshotAsync(null);
            var setMenus = await _api.GetSetMenusAsync();
            var detail = await _api.GetReservationAsync(_reservationId);
            ReservedFor = detail.Reservation.ReservedFor;
            // Replaces the constructor value with the server's party size, so a later save detects
            // real changes.
            _originalParty = detail.Reservation.PartySize;
            var menuResult = await menuTask;
            // A missing snapshot loads the picker with null, and AddProductAsync then does
            // nothing.
            Picker.Load(menuResult.Snapshot is { } s ? new MenuIndex(s) : null);

            // The set menus must be listed before Apply runs, because Apply matches the saved menu
            // id against this list.
            SetMenus.Clear();
            foreach (var m in setMenus)
            {
                SetMenus.Add(m);
            }

            // Mevcut ön sipariş: set menünün adı/fiyatı ön siparişe yazılı; listede olmasa bile geri bağla.
            var existing = await _api.GetPreOrderForEditAsync(_reservationId);
            if (existing is not null)
            {
                Apply(existing);
            }
        }
        catch (Exception ex)
        {
            // Any failure in the sequence leaves the steps after it undone and shows the
            // translated message.
            Error = ErrorTranslator.Translate(ex);
        }

        // KitchenInfo depends on ReservedFor, which has no change hook of its own, so it is raised
        // here whether or not loading succeeded.
        OnPropertyChanged(nameof(KitchenInfo));
    }

    internal void Apply(ReservationPreOrderDto dto)
    {
        _applyingMenu = true;
        try
        {
            SelectedSetMenu = dto.SetMenuId is { } sid
                ? SetMenus.FirstOrDefault(m => m.Id == sid)
                    ?? new SetMenuDto(sid, dto.SetMenuName ?? "", dto.SetMenuPrice ?? 0m, true, [])
                : null;
        }
        finally
        {
            _applyingMenu = false;
        }

        // Highest guest slot number used by the lines; DefaultIfEmpty makes an empty line list
        // give 0 instead of throwing.
        var needed = dto.Lines.Select(l => l.SlotNo ?? 0).DefaultIfEmpty(0).Max();
        if (needed > PartySize)
        {
            // Raising PartySize adds the missing slots through SyncSlots before the lines are
            // cleared, so any template lines put into the new slots are removed as well.
            PartySize = needed;
        }

        foreach (var slot in AllSlots)
        {
            slot.Lines.Clear();
        }

        foreach (var line in dto.Lines)
        {
            // Lines without a slot number go to Common; a number with no matching slot yields
            // null, and that line is skipped.
            var slot = line.SlotNo is { } no ? Slots.FirstOrDefault(s => s.No == no) : Common;
            var portion = line.PortionName is { Length: > 0 } pn ? $"{line.ProductName} ({pn})" : line.ProductName;
            // Set menü satırında fiyat set ile sıfırlanır; kişi başı etiket için ürün normal fiyatı gösterilir.
            var display = line.FromSetMenu ? MenuPrice(line.ProductId, line.PortionId, line.ModifierIds) ?? line.UnitPrice : line.UnitPrice;
            slot?.Lines.Add(new PreOrderLineViewModel(line.ProductId, line.PortionId, portion, line.ModifierIds, line.ModifierNames, display, line.FromSetMenu)
            {
                Quantity = line.Quantity,
                Note = line.Note,
            });
        }

        KitchenLeadMinutes = dto.KitchenLeadMinutes;
        Note = dto.Note ?? string.Empty;
        // Saved is assigned last, so lock and deposit notifications see the restored lines.
        Saved = dto;
        Recalc();
    }

    private void SyncSlots()
    {
        // New slots take the next number (Count + 1), so numbers stay 1..PartySize, and each new
        // slot gets the current set menu items.
        while (Slots.Count < PartySize)
        {
            var slot = new PreOrderSlotViewModel(Slots.Count + 1);
            FillWithMenu(slot, SelectedSetMenu);
            Slots.Add(slot);
        }

        // Shrinking removes slots from the end along with their lines; if the selected slot goes,
        // selection moves to the new last slot or to Common.
        while (Slots.Count > PartySize)
        {
            var last = Slots[^1];
            Slots.RemoveAt(Slots.Count - 1);
            if (ReferenceEquals(SelectedSlot, last))
            {
                Select(Slots.LastOrDefault() ?? Common);
            }
        }

        OnPropertyChanged(nameof(AllSlots));
    }

    /// <summary>Slottaki eski set satırlarını kaldırır, set menünün ürünlerini (setteki porsiyon ile) başa ekler.</summary>
    private void FillWithMenu(PreOrderSlotViewModel slot, SetMenuDto? menu)
    {
        // The list is copied with ToList because lines are removed while iterating; this makes
        // switching menus replace the old set lines rather than add to them.
        foreach (var old in slot.Lines.Where(l => l.FromSetMenu).ToList())
        {
            slot.Lines.Remove(old);
        }

        // A null menu only strips the set lines, and the Common slot never receives set items.
        if (menu is null || slot.IsCommon)
        {
            return;
        }

        var index = 0;
        foreach (var item in menu.Items)
        {
            var name = item.PortionName is { Length: > 0 } pn ? $"{item.ProductName} ({pn})" : item.ProductName;
            // Inserting at increasing indexes keeps the menu's item order ahead of lines the user
            // added.
            slot.Lines.Insert(index++, new PreOrderLineViewModel(item.ProductId, item.PortionId, name, [], null, item.ListUnitPrice, true)
            {
                Quantity = item.Quantity,
            });
        }
    }

    private void Select(PreOrderSlotViewModel slot)
    {
        foreach (var s in AllSlots)
        {
            // Keeps IsSelected true on exactly one slot across guests and Common.
            s.IsSelected = ReferenceEquals(s, slot);
        }

        SelectedSlot = slot;
    }

    partial void OnPartySizeChanged(int value)
    {
        SyncSlots();
        Recalc();
    }

    partial void OnSelectedSetMenuChanged(SetMenuDto? value)
    {
        OnPropertyChanged(nameof(HasSetMenu));
        if (_applyingMenu)
        {
            return;
        }

        // Every guest slot, but not Common, is re-templated; the user's own lines stay in place.
        foreach (var slot in Slots)
        {
            FillWithMenu(slot, value);
        }

        Recalc();
    }

    partial void OnKitchenLeadMinutesChanged(int value) => OnPropertyChanged(nameof(KitchenInfo));

    partial void OnSavedChanged(ReservationPreOrderDto? value)
    {
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged("KitchenSent");
        OnPropertyChanged(nameof(Deposit));
        OnPropertyChanged(nameof(CanTakeDeposit));
        OnPropertyChanged(nameof(DepositInfo));
        OnPropertyChanged(nameof(CanRefundDeposit));
        OnPropertyChanged(nameof(CanTransfer));
        OnPropertyChanged(nameof(KitchenInfo));
    }

    [RelayCommand]
    private void SelectSlot(PreOrderSlotViewModel? slot)
    {
        if (slot is not null)
        {
            Select(slot);
        }
    }

    [RelayCommand]
    private void PartyUp() => PartySize = Math.Min(99, PartySize + 1);

    [RelayCommand]
    private void PartyDown() => PartySize = Math.Max(1, PartySize - 1);

    [RelayCommand]
    private void SetKitchenLead(object? minutes)
    {
        // The command parameter may arrive as any object, so its string form is parsed;
        // non-numeric values are ignored.
        if (int.TryParse(minutes?.ToString(), out var value))
        {
            KitchenLeadMinutes = value;
        }
    }

    [RelayCommand]
    private void ClearSetMenu() => SelectedSetMenu = null;

    /// <summary>Ürün: seçili slota ekle (porsiyon/malzeme gerekirse sorar).</summary>
    internal async Task AddProductAsync(ProductDto product)
    {
        // Nothing is added after transfer or before a menu snapshot is loaded.
        if (IsLocked || Picker.Menu is not {} menu)
        {
            return;
        }

        // Falls back to Common when no slot is selected.
        var slot = SelectedSlot ?? Common;
        AddLineRequestLike add;
        if (menu.NeedsOptions(product))
        {
            // A null result means the options dialog was cancelled, and nothing is added.
            var chosen = await _dialogs.PickProductOptionsAsync(product, menu);
            if (chosen is null)
            {
                return;
            }

            add = new AddLineRequestLike(chosen.PortionId, chosen.ModifierIds ?? [], chosen.Quantity, chosen.Note);
        }
        else
        {
            // Without options, the product's first portion by SortOrder is used, or none if it has
            // no portions, with quantity 1.
            var preferred = product.Portions.OrderBy(p => p.SortOrder).FirstOrDefault()?.Id;
            add = new AddLineRequestLike(preferred, [], 1m, null);
        }

        // A matching line is merged only when neither side carries a note and it is not a set
        // line; modifier ids must match in the same order, since SequenceEqual is order-sensitive.
        var existing = slot.Lines.FirstOrDefault(l => !l.FromSetMenu
            && l.ProductId == product.Id
            && l.PortionId == add.PortionId
            && l.ModifierIds.SequenceEqual(add.ModifierIds)
            && string.IsNullOrWhiteSpace(l.Note)
            && add.Note is null);
        if (existing is not null)
        {
            existing.Quantity += add.Quantity;
        }
        else
        {
            var portion = add.PortionId is { } pid ? product.Portions.FirstOrDefault(p => p.Id == pid) : null;
            var mods = menu.GroupsOf(product).SelectMany(g => g.Modifiers).Where(m => add.ModifierIds.Contains(m.Id)).ToList();
            // The portion name is shown only when the product has more than one portion.
            var name = portion is not null && product.Portions.Count > 1 ? $"{product.Name} ({portion.Name})" : product.Name;
            slot.Lines.Add(new PreOrderLineViewModel(
                product.Id,
                add.PortionId,
                name,
                add.ModifierIds,
                mods.Count == 0 ? null : string.Join(", ", mods.Select(m => m.Name)),
                MenuIndex.UnitPrice(product, portion, mods, null),
                false)
            {
                Quantity = add.Quantity,
                Note = add.Note,
            });
        }

        Recalc();
    }

    private decimal? MenuPrice(Guid productId, Guid? portionId, IReadOnlyList<Guid> modifierIds)
    {
        // Returns null when no menu is loaded or the product is missing from it, and the caller
        // then keeps the stored price.
        var product = Picker.Menu?.Product(productId);
        if (product is null)
        {
            return null;
        }

        var portion = portionId is { } pid ? product.Portions.FirstOrDefault(x => x.Id == pid) : null;
        return MenuIndex.UnitPrice(product, portion, Picker.Menu!.GroupsOf(product).SelectMany(g => g.Modifiers).Where(m => modifierIds.Contains(m.Id)), null);
    }

    [RelayCommand]
    private void RemoveLine(PreOrderLineViewModel? line)
    {
        if (line is null || IsLocked)
        {
            return;
        }

        // The line belongs to exactly one slot; removing it from all of them avoids looking up
        // which.
        foreach (var slot in AllSlots)
        {
            slot.Lines.Remove(line);
        }

        Recalc();
    }

    [RelayCommand]
    private void IncreaseLine(PreOrderLineViewModel? line)
    {
        if (line is not null && !IsLocked)
        {
            line.Quantity += 1m;
            Recalc();
        }
    }

    [RelayCommand]
    private void DecreaseLine(PreOrderLineViewModel? line)
    {
        if (line is null || IsLocked)
        {
            return;
        }

        // A quantity at or below 1 removes the line instead of reaching zero.
        if (line.Quantity <= 1m)
        {
            RemoveLine(line);
        }
        else
        {
            line.Quantity -= 1m;
            Recalc();
        }
    }

    [RelayCommand]
    private async Task LineNoteAsync(PreOrderLineViewModel? line)
    {
        if (line is null || IsLocked)
        {
            return;
        }

        var note = await _dialogs.AskNoteAsync(line.Name, line.Note);
        // A null answer means the dialog was cancelled; notes do not affect the total, so no
        // Recalc is done.
        if (note is not null)
        {
            line.Note = note;
        }
    }

    private void Recalc()
    {
        OnPropertyChanged(nameof(EstimatedTotal));
        OnPropertyChanged(nameof(EstimatedTotalText));
    }

    /// <summary>
    /// Guest lines carry their slot number and Common lines carry null; a whitespace-only note is
    /// sent as null. Party size is not part of this request and is saved separately in SaveAsync.
    /// </summary>
    public ReservationPreOrderRequest BuildRequest() => new()
    {
        SetMenuId = SelectedSetMenu?.Id,
        KitchenLeadMinutes = KitchenLeadMinutes,
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
        PrintPrepTicket = PrintPrepTicket,
        Lines = Slots.SelectMany(slot => slot.Lines.Select(l => l.ToRequest(slot.No)))
            .Concat(Common.Lines.Select(l => l.ToRequest(null)))
            .ToList(),
    };

    public override async void Accept() => await SaveAsync();

    [RelayCommand]
    internal async Task SaveAsync()
    {
        // IsBusy stops a second save while one is running.
        if (IsBusy || IsLocked)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            if (PartySize != _originalParty)
            {
                // The reservation is re-read and every field is copied back, so only the party
                // size changes.
                var detail = await _api.GetReservationAsync(_reservationId);
                var rv = detail.Reservation;
                await _api.SaveReservationAsync(_reservationId, new ReservationRequest
                {
                    TableId = rv.TableId,
                    CustomerName = rv.CustomerName,
                    Phone = detail.Phone,
                    PartySize = PartySize,
                    ReservedFor = rv.ReservedFor,
                    LockLeadMinutes = rv.LockLeadMinutes,
                    Note = rv.Note,
                });
                // Updated right away, so if the pre-order save below fails, a retry does not
                // re-save the reservation.
                _originalParty = PartySize;
            }

            var request = BuildRequest();
            ReservationPreOrderDto saved;
            try
            {
                saved = await _api.SavePreOrderAsync(_reservationId, request);
            }
            catch (ApiException ex) when (ex.Code is "permission_denied" or "approval_required")
            {
                // On a permission or approval error, an approval is requested and the same request
                // is sent again with it.
                var approval = await _dialogs.RequestApprovalAsync(Permission.ManageFloor,
                    "Mutfağa gitmiş ön siparişi değiştirme");
                if (approval is null)
                {
                    // Cancelling the approval leaves the dialog open without an error; finally
                    // still clears IsBusy.
                    return;
                }
                saved = await _api.SavePreOrderAsync(_reservationId, request, approval);
            }

            Saved = saved;
            Close(true);
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TakeDepositAsync()
    {
        // Input that cannot be parsed and amounts of zero or less are both rejected with the same
        // message.
        if (!Domain.Money.TryParse(DepositText, out var amount) || amount <= 0m)
        {
            Error = "Kapora tutarını girin.";
            return;
        }

        try
        {
            var dto = await _api.TakeDepositAsync(_reservationId, new DepositRequest { Amount = amount });
            // The server returns the whole pre-order, and assigning it refreshes all deposit
            // properties through OnSavedChanged.
            Saved = dto;
            DepositText = string.Empty;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    [RelayCommand]
    private async Task RefundDepositAsync()
    {
        if (Deposit is not { } d)
        {
            return;
        }

        // The message shows the remainder when it is positive, otherwise the full amount. For
        // example, a 500 deposit with 300 applied shows 200.
        if (!await _dialogs.ConfirmAsync("Kaporayı iade et",
                string.Format(Domain.Money.Turkish, "Kalan {0} kapora nakit olarak iade edilecek (kasa çıkışı).",
                    Domain.Money.Format(d.Remaining > 0m ? d.Remaining : d.Amount)), null, null, true))
        {
            return;
        }

        try
        {
            var dto = await _api.RefundDepositAsync(_reservationId);
            Saved = dto;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Order the pre-order was last transferred into; it stays null until a transfer succeeds.
    /// </summary>
    public Guid? TransferredOrderId { get; private set; }

    [RelayCommand]
    private async Task TransferAsync()
    {
        if (!CanTransfer)
        {
            return;
        }

        try
        {
            var detail = await _api.GetReservationAsync(_reservationId);
            var reservationTableId = detail.Reservation.TableId;

            var floor = await _api.GetFloorAsync();
            var tables = floor.Areas.SelectMany(a => a.Tables).ToList();
            var targets = new List<PreOrderTransferTarget>();

            var reservationTable = tables.FirstOrDefault(t => t.Id == reservationTableId);
            // Opening a new order is offered only on the reservation's own table, and only when
            // that table has no open order.
            if (reservationTable is not null && reservationTable.CurrentOrderId is null)
            {
                targets.Add(new PreOrderTransferTarget(null, reservationTable.Id,
                    string.Format(Domain.Money.Turkish, "Yeni adisyon aç · {0}", reservationTable.Name)));
            }

            // Every open order is offered, with the reservation table first and the rest sorted by
            // name in the current culture.
            targets.AddRange(tables
                .Where(t => t.CurrentOrderId is not null)
                .OrderBy(t => t.Id == reservationTableId ? 0 : 1)
                .ThenBy(t => t.Name, StringComparer.CurrentCulture)
                .Select(t => new PreOrderTransferTarget(
                    t.CurrentOrderId,
                    t.Id,
                    string.Format(Domain.Money.Turkish, "Adisyon {0} · {1}", t.CurrentOrderNo, t.Name))));

            if (targets.Count == 0)
            {
                Error = "Aktarılacak açık adisyon yok ve rezervasyonun masası boş değil.";
                return;
            }

            var pick = await _dialogs.PickAsync("Ön sipariş hangi adisyona eklensin?", targets, o => o.Text, o =>
                o.TableId == reservationTableId ? "Rezervasyon masası" : null);
            if (pick is null)
            {
                return;
            }

            // A null OrderId means a new order on the reservation table, so only an existing order
            // on another table counts as a different table and needs extra confirmation.
            var otherTable = pick.OrderId is not null && pick.TableId != reservationTableId;
            if (otherTable && !await _dialogs.ConfirmAsync("Adisyona aktar",
                    string.Format(Domain.Money.Turkish,
                        "{0} rezervasyonun masasında değil. Ön sipariş ve kapora bu adisyona aktarılsın mı?", pick.Text), null, null, false))
            {
                return;
            }

            // The otherTable flag is passed to the server along with the chosen order.
            var order = await _api.TransferPreOrderAsync(_reservationId, pick.OrderId, otherTable);
            TransferredOrderId = order.OrderId;

            // The pre-order is re-read so that the transfer time reaches Saved and the dialog
            // locks; a null result keeps the previous state.
            var fresh = await _api.GetPreOrderAsync(_reservationId);
            if (fresh is not null)
            {
                Saved = fresh;
            }

            Error = null;
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>Ön sipariş aktarım hedefi (adisyon referansı + gösterim metni).</summary>
    public sealed record PreOrderTransferTarget(Guid? OrderId, Guid TableId, string Text);

    [RelayCommand]
    private async Task ClearAsync()
    {
        // Deletion is refused after transfer and needs confirmation.
        if (IsLocked || !await _dialogs.ConfirmAsync("Ön siparişi sil", "Ön sipariş silinsin mi?", null, null, true))
        {
            return;
        }

        try
        {
            await _api.DeletePreOrderAsync(_reservationId);
            // Closes with true after deletion, the same result a successful save gives.
            Close(true);
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Holds the chosen portion, modifiers, quantity and note, whether they came from the options
    /// dialog or from the defaults.
    /// </summary>
    private sealed record AddLineRequestLike(Guid? PortionId, List<Guid> ModifierIds, decimal Quantity, string? Note);
}
