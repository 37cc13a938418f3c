using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Services.Api;
using Masa = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoTable;
using Siparis = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;
using Reservasyon = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.ReservationState;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Bellek-içi demo IPosApi — rezervasyon, ön sipariş ve masa açma uçları.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// Pending pre-orders are listed by arrival time, earliest first.
    /// </summary>
    private IReadOnlyList<UntransferredPreOrderDto> ToPendingPreOrders(IEnumerable<Reservasyon> rezervasyonlar) =>
        rezervasyonlar.Where(HasOpenPreOrder).OrderBy(r => r.BaslamaVakti).Select(ToUntransferredPreOrder).ToList();

    /// <summary>
    /// Siparişin masasındaki gelmiş rezervasyonların henüz aktarılmamış ön siparişleri.
    /// </summary>
    public Task<IReadOnlyList<UntransferredPreOrderDto>> GetPendingPreOrdersAsync(Guid orderId, CancellationToken ct = default) =>
        Run(() =>
        {
            RequireSession();
            Siparis order = FindOrder(orderId);
            Guid? masaId = order.MasaId;
            // An order with no table, such as a non-salon order, can have no reservation
            // pre-orders, so the result is empty.
            if (masaId is not { } nonNullMasaId) return Array.Empty<UntransferredPreOrderDto>();
            // Only arrived reservations on the order's table that have a start time and business
            // day are matched against the order's opening time and business day.
            return ToPendingPreOrders(Enumerable.Where(_reservations.Values, r => r.MasaId == nonNullMasaId && r.Status == ReservationStatus.Arrived
                    && r is { BaslamaVakti: { } start, IsletmeGunu: { } isletmeGunu }
                    && PendingPreOrderWindow.IsPendingForOrder(start, isletmeGunu, order.OpenedAt, order.IsletmeGunu)));
        });

    /// <summary>
    /// Seats an arrived reservation: validates, opens a salon order on the chosen table with the
    /// reservation's party size, then marks the pre-order transferred and links it to that order.
    /// </summary>
    public async Task<ReservationDto> SeatPreOrderAsync(Guid reservationId, Guid tableId, bool confirmOtherTable, CancellationToken ct = default)
    {
        int guestCount = await Run(() =>
        {
            RequirePermission(Permission.ManageFloor);
            Reservasyon? reservation = _reservations.GetValueOrDefault(reservationId);
            if (reservation is null) throw ApiError(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, HttpStatusCode.NotFound);
            if (reservation.Status != ReservationStatus.Arrived) throw ApiError(DisplayTexts.Rez_Dialog_Msg_YalnizcaBekleyenDuzenlenebilir, DisplayTexts.Rez_Detay_Msg_SayfaYenile, HttpStatusCode.Conflict);
            if (!IsTransferable(_preOrders.GetValueOrDefault(reservationId)))
                throw ApiError(DisplayTexts.Rez_Hesap_Karari_YalnizcaAktifAktarma, DisplayTexts.Rez_Hesap_Karari_OnSiparisBugunyeKalir, HttpStatusCode.Conflict);
            Masa targetMasa = _tables.GetValueOrDefault(tableId)
                ?? throw ApiError(DisplayTexts.Common_Kayit_Yok, DisplayTexts.PoCloudApi_MasaBul_Bulunamadi, HttpStatusCode.NotFound);
            // Moving to a table other than the reserved one needs explicit confirmation; the first
            // call without it gets a 422 carrying the target table's name.
            if (reservation.MasaId != tableId && !confirmOtherTable)
                throw ApiError(DisplayTexts.PoCloudApi_MasaBul_OtherTableConflict, string.Format(Tr.PoCloudApi_SeatPreOrder_BaskaMasaOnay, targetMasa.Adi), HttpStatusCode.UnprocessableEntity);
            if (ActiveOrderOnTable(tableId) is not null)
                throw ApiError(DisplayTexts.PoCloudApi_MasaBul_OtherTableConflict, Tr.PoCloudApi_SeatPreOrder_SecilenMasaDolu, HttpStatusCode.UnprocessableEntity);
            Reservasyon? otherActive = ActiveReservationOnTable(tableId);
            if (otherActive is not null)
                throw ApiError(DisplayTexts.Rez_Msg_MasaRezerveli,
                    string.Format(DisplayTexts.PoCloudApi_SeatPreOrder_MasadaAktifRezervasyonVar, otherActive.Tarih.ToLocalTime().ToString(DisplayTexts.Format_HH_mm), otherActive.MusteriAdi), HttpStatusCode.Conflict);
            return reservation.KisiSayisi; // kişi sayısı rezervasyon kaydından okunur
        });

        // The order is opened outside the checks above, so state can change in between; the second
        // Run re-reads the pre-order and rejects it if another call already transferred it,
        // leaving the new order open without a linked pre-order.
        OrderDto order = await OpenOrderCoreAsync(new OpenOrderRequest { Type = OrderType.DineIn, TableId = tableId, GuestCount = guestCount }, null, ct);

        // Ön sipariş aktarımı + rezervasyona sipariş bağlanması.
        return await Run(() =>
        {
            ReservationPreOrderDto preOrder = _preOrders[reservationId];
            if (preOrder.TransferredAt is not null) throw ApiError(DisplayTexts.Rez_Hesap_Karari_YalnizcaAktifAktarma, DisplayTexts.Rez_Hesap_Karari_OnSiparisBugunyeKalir, HttpStatusCode.Conflict);
            // Setting CanTransfer to false together with TransferredAt keeps a transferred
            // pre-order out of later transfer attempts.
            _preOrders[reservationId] = preOrder with { TransferredAt = DateTimeOffset.Now, OrderId = order.Id, CanTransfer = false };
            return ToReservationDto(_reservations[reservationId]) with { OrderId = order.Id };
        });
    }

    // ---- Rezervasyon ----
    // Telefon normalleştirme: yalnız rakamlar kalır; 11 hane ve 0 ile başlıyorsa ya da
    // 10 hane ve 5 ile başlıyorsa başına ülke ön eki eklenir.
    private static string? TelefonNormalize(string? telefon)
    {
        string rakamlar = new string((telefon ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (rakamlar.Length == 0) return null;
        // For example, "0532 123 45 67" becomes the 11-digit "05321234567" and gets the 11-digit
        // prefix; "5321234567" gets the 10-digit prefix. Other lengths are kept as plain digits.
        if (rakamlar.Length == 11 && rakamlar[0] == '0') rakamlar = DisplayTexts.Telefon_OnEk_11Hane + rakamlar;
        else if (rakamlar.Length == 10 && rakamlar[0] == '5') rakamlar = DisplayTexts.Telefon_OnEk_10Hane + rakamlar;
        return rakamlar;
    }

    // Telefon maskesi: baştan en çok 5, sondan 2 hane açık, arası *; 5 haneden kısaysa tamamı *.
    private static string MaskeleTelefon(string? telefon) =>
        string.IsNullOrEmpty(telefon) ? null! : telefon.Length > 4 ? telefon[..Math.Min(5, telefon.Length - 2)] + new string('*', Math.Max(0, telefon.Length - 7)) + telefon[^2..] : new string('*', telefon.Length);

    public Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(DateOnly date, CancellationToken ct = default) =>
        Run<IReadOnlyList<ReservationDto>>(() => { RequireSession(); return Enumerable.Where(_reservations.Values, r => DateOnly.FromDateTime(r.Tarih.LocalDateTime) == date).OrderBy(r => r.Tarih).Select(ToReservationDto).ToList(); });

    public Task<ReservationDetailDto> GetReservationAsync(Guid id, CancellationToken ct = default) =>
        Run(() => { RequireSession(); Reservasyon r = _reservations.GetValueOrDefault(id) ?? throw ApiError(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, HttpStatusCode.NotFound); return new ReservationDetailDto(ToReservationDto(r), r.Telefon); });

    public Task<ReservationDto> SaveReservationAsync(Guid? id, ReservationRequest q, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePermission(Permission.ManageFloor);
            if (string.IsNullOrWhiteSpace(q.CustomerName)) throw ApiError(DisplayTexts.Rez_Msg_MusteriAdiGir, DisplayTexts.Rez_Msg_PlandaDokunup, HttpStatusCode.UnprocessableEntity);
            // New reservations may be up to 15 minutes in the past to allow entry just after the
            // slot; edits skip this check so existing records stay editable.
            if (id is null && q.ReservedFor < ReservationClock().AddMinutes(-15)) throw ApiError(DisplayTexts.PoCloudApi_SaveReservation_PastTime, DisplayTexts.PoCloudApi_SaveReservation_PastTimeRetry, HttpStatusCode.UnprocessableEntity);
            if (q.TableId is { } tid)
            {
                // Only waiting reservations count as conflicts; the record being edited is
                // excluded by id so it never conflicts with itself.
                Reservasyon? conflict = Enumerable.FirstOrDefault(_reservations.Values, x => x.Id != id && x.Status == ReservationStatus.Pending && x.MasaId == tid && ReservationTiming.Overlaps(x.Tarih, q.ReservedFor, _reservationSettings.DurationMinutes));
                if (conflict is not null) throw ApiError(DisplayTexts.Rez_Msg_MasadaZatenRez, string.Format(Tr.Rez_Duzenle_Cakisma_OlusumMsg, conflict.Tarih.ToLocalTime().ToString(DisplayTexts.Format_HH_mm), conflict.MusteriAdi), HttpStatusCode.Conflict);
            }
            Reservasyon r = id is { } rid ? _reservations.GetValueOrDefault(rid) ?? throw ApiError(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, HttpStatusCode.NotFound)
                : new Reservasyon { TemsilciId = RequireSession().KullaniciId };
            // Only waiting reservations can be edited; a status change elsewhere surfaces as a 409
            // asking to refresh.
            if (r.Status != ReservationStatus.Pending) throw ApiError(DisplayTexts.Rez_Dialog_Msg_YalnizcaBekleyenDuzenlenebilir, DisplayTexts.Rez_Detay_Msg_SayfaYenile, HttpStatusCode.Conflict);
            // The previous table is kept so both the old and the new table are refreshed when the
            // reservation moves.
            Guid? eskiMasa = r.MasaId;
            r.MasaId = q.TableId; r.MusteriAdi = q.CustomerName.Trim(); r.Telefon = TelefonNormalize(q.Phone); r.KisiSayisi = q.PartySize;
            // A missing lock lead time falls back to the current settings default.
            r.Tarih = q.ReservedFor; r.KilitPenceresiDakika = q.LockLeadMinutes ?? _reservationSettings.DefaultLockLeadMinutes; r.Not = q.Note;
            _reservations[r.Id] = r;
            BildirVeGuncelle(r, id is null ? "rz.create" : "rz.update", eskiMasa);
            return ToReservationDto(r);
        });

    public Task<ReservationDto> NoShowReservationAsync(Guid id, CancellationToken ct = default) =>
        SetReservationStatus(id, DisplayTexts.Rez_Listesi_Menu_GelmediMi, ReservationStatus.NoShow);

    public Task<ReservationDto> CancelReservationRecordAsync(Guid id, CancellationToken ct = default) =>
        SetReservationStatus(id, DisplayTexts.Rez_Name_IptalEt, ReservationStatus.Cancelled);

    private Task<ReservationDto> SetReservationStatus(Guid id, string olay, ReservationStatus to) =>
        Run(() =>
        {
            RequirePermission(Permission.ManageFloor);
            Reservasyon r = _reservations.GetValueOrDefault(id) ?? throw ApiError(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, HttpStatusCode.NotFound);
            // Only waiting reservations change status, except that a no-show may still be marked
            // as arrived.
            if (r.Status != ReservationStatus.Pending && !(to == ReservationStatus.Arrived && r.Status == ReservationStatus.NoShow))
                throw ApiError(DisplayTexts.Rez_Dialog_Msg_YalnizcaBekleyenDuzenlenebilir, DisplayTexts.Rez_Detay_Msg_SayfaYenile, HttpStatusCode.Conflict);
            r.Status = to;
            // Arrival stamps the start time and business day that the pending pre-order window
            // later checks.
            if (to == ReservationStatus.Arrived) { r.BaslamaVakti = ReservationClock(); r.IsletmeGunu = _today; }
            BildirVeGuncelle(r, olay, null);
            return ToReservationDto(r);
        });

    /// <summary>Rezervasyon değişikliğini yayınlar ve ilgili masaları güncel olarak işaretler.</summary>
    /// <param name="r">Son hal rezervasyon.</param>
    /// <param name="olay">Bildirim olay tipi.</param>
    /// <param name="eskiMasa">Masa değiştiyse eski masa; diğer durumlarda <c>null</c>.</param>
    private void BildirVeGuncelle(Reservasyon r, string olay, Guid? eskiMasa)
    {
        _realtime?.Yayinla(new ReservationChangedEvent(r.Id, r.MasaId, olay, r.Tarih, DateTimeOffset.Now));
        if (r.MasaId is { } hangiMasa) MasaGuncellendi(hangiMasa);
        // The old table is refreshed only when it differs from the current one, avoiding a
        // duplicate update.
        if (eskiMasa is { } eski && eski != r.MasaId) MasaGuncellendi(eski);
    }

    public Task<IReadOnlyList<ReservationTableOptionDto>> GetReservationAvailabilityAsync(DateTimeOffset at, Guid? excludeId, CancellationToken ct = default) =>
        Run<IReadOnlyList<ReservationTableOptionDto>>(() =>
        {
            RequireSession();
            // Only checked tables are offered, in selection order; a table is available when no
            // waiting reservation overlaps the given time.
            return _tables.Values.Where(t => t.Checked).OrderBy(t => t.SortOrder).Select(t =>
            {
                Reservasyon? conflict = Enumerable.FirstOrDefault(_reservations.Values, x => x.Id != excludeId && x.Status == ReservationStatus.Pending && x.MasaId == t.Id && ReservationTiming.Overlaps(x.Tarih, at, _reservationSettings.DurationMinutes));
                return new ReservationTableOptionDto(t.Id, t.AreaId, _demoAreas.GetValueOrDefault(t.AreaId)?.Name ?? string.Empty, t.Adi, t.Capacity, conflict is null,
                    conflict is null ? null : $"{conflict.Tarih.ToLocalTime().ToString(DisplayTexts.Format_HH_mm)}{DisplayTexts.Rez_Musaitlik_Ayrac}{conflict.MusteriAdi}", conflict?.Id);
            }).ToList();
        });

    public Task<ReservationSettingsDto> GetReservationSettingsAsync(CancellationToken ct = default) => Run(CurrentReservationSettings);

    public Task<ReservationSettingsDto> SaveReservationSettingsAsync(ReservationSettingsRequest r, CancellationToken ct = default) =>
        Run(() => { RequirePermission(Permission.ManageFloor); return _reservationSettings = new ReservationSettingsDto(r.DefaultLockLeadMinutes, r.NoShowGraceMinutes, r.DurationMinutes); });

    public Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // Only salon orders with a table are checked for an active reservation; other orders open
        // directly.
        if (request.Type == OrderType.DineIn && request.TableId is { } tableId)
        {
            Reservasyon? aktifRez;
            // The lookup runs under the shared lock because it reads the in-memory store outside
            // Run.
            lock (_lock) aktifRez = ActiveReservationOnTable(tableId);
            if (aktifRez is not null)
            {
                // Without an override flag, a reserved table rejects the order with 409 and shows
                // the reservation time and customer.
                if (!request.OverrideReservation)
                    return Task.FromException<OrderDto>(ApiError(DisplayTexts.Rez_Msg_MasaRezerveli,
                        string.Format(DisplayTexts.PoCloudApi_SeatPreOrder_MasadaAktifRezervasyonVar, aktifRez.Tarih.ToLocalTime().ToString(DisplayTexts.Format_HH_mm), aktifRez.MusteriAdi), HttpStatusCode.Conflict));
                try
                {
                    // An override needs the reservation override permission, checked against the
                    // approval PIN; failures return as a faulted task instead of being thrown.
                    lock (_lock) RequirePermission(Permission.ManageFloor, approvalPin);
                }
                catch (ApiException ex)
                {
                    return Task.FromException<OrderDto>(ex);
                }
            }
        }
        return OpenOrderCoreAsync(request, idem, ct);
    }

    internal IReadOnlyList<(Guid, int)> GetFixedProductSortOrders()
    {
        lock (_lock)
        {
            // Fixed products that can no longer be found are dropped instead of returned with a
            // null entry.
            return _fixedProducts.Select(FindFixedProduct).Where(x => x.Item1 is not null).Select(x => (x.Item1.Id, x.Item2)).ToList();
        }
    }
}
