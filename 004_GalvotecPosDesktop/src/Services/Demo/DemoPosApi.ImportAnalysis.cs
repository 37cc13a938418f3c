using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Core.Common;
using Money = Galvotec.Pos.Desktop.Domain.Money;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// PosApi w pamięci. Pozwala zobaczyć działający interfejs (sprzedaż, stoliki, zaplecze)
/// bez serwera i bazy danych.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>Zegar rezerwacji — podmienialny, żeby dało się zasymulować no-show.</summary>
    public Func<DateTimeOffset> ReservationClock { get => _zegarRezerwacji; set => _zegarRezerwacji = value; }

    private (ImportPreviewDto Podglad, List<Action> Zastosuj) Analizuj(ImportKind rodzaj, ImportFileRequest plik)
    {
        byte[] bajty;
        try { bajty = Convert.FromBase64String(plik.ContentBase64); }
        catch (FormatException) { throw Blad(ErrorCodes.ImportFileInvalid, "Nie udało się odczytać pliku.", System.Net.HttpStatusCode.BadRequest); }

        // Bajty „PK” na początku oznaczają archiwum, a nie plik CSV.
        if (bajty.Length > 3 && bajty[0] == 'P' && bajty[1] == 'K')
            throw Blad(ErrorCodes.ImportFileInvalid,
                "To archiwum, a nie plik CSV. Wypakuj je i wskaż plik zawierający „Nazwa;Kategoria” albo „Kod;Nazwa”.",
                System.Net.HttpStatusCode.BadRequest);

        // The BOM is stripped and CR removed so that both CRLF and LF files split into the same
        // lines and the first header name matches exactly.
        var wiersze = Encoding.UTF8.GetString(bajty).TrimStart('\uFEFF').Replace("\r", "")
            .Split('\n');

        var naglowek = wiersze[0].Split(';').Select(h => h.Trim()).ToList();
        _ = ImportKinds.Columns(rodzaj);
        var wymagane = rodzaj switch
        {
            ImportKind.Products => new[] { "Kategoria", "Nazwa" },
            ImportKind.StockItems => new[] { "Kod" },
            _ => new[] { "Kod", "Ilość" }
        };
        // Only the columns this kind needs are checked; extra or unknown columns pass, and a file
        // whose header lacks them is rejected as a whole before any row is read.
        var brak = wymagane.Where(w => !naglowek.Contains(w)).ToList();
        if (brak.Count > 0)
            throw Blad(ErrorCodes.ImportFileInvalid,
                $"Brakuje wymaganych kolumn: {string.Join(", ", brak)}.", System.Net.HttpStatusCode.BadRequest);

        var wiersze2 = new List<ImportRowDto>();
        var do_zastosowania = new List<Action>();
        var nowe = new HashSet<string>();

        // Row numbers in the preview are 1-based file lines counting the header, so the first data
        // line reports as 2; blank lines and lines starting with '#' are skipped but still advance
        // the number.
        for (var i = 1; i < wiersze.Length; i++)
        {
            var linia = wiersze[i];
            if (string.IsNullOrWhiteSpace(linia) || linia.TrimStart().StartsWith('#')) continue;
            var k = linia.Split(';');
            var nr = i + 1;

            switch (rodzaj)
            {
                case ImportKind.Products:
                {
                    var nazwa = Pole("Nazwa"); var kat = Pole("Kategoria"); var cena = Pole("Cena");
                    var bledy = new List<string>(); var ostrzezenia = new List<string>();
                    if (nazwa.Length == 0) bledy.Add("Brak nazwy potrawy.");
                    if (kat.Length == 0) bledy.Add("Brak nazwy kategorii.");
                    decimal? cenaWart = null;
                    if (cena.Length > 0)
                    {
                        if (Money.TryParse(cena, out var p) && p >= 0) cenaWart = p;
                        else bledy.Add($"Nieprawidłowa cena «{cena}».");
                    }
                    // Matching is by name, ignoring case under the current culture, against dishes
                    // as they are before this import, so two rows with the same new name both show
                    // as Create.
                    var istnieje = _potrawy.Values.FirstOrDefault(p => string.Equals(p.Name, nazwa, StringComparison.CurrentCultureIgnoreCase));
                    // A price may be left empty only when the dish already exists; the message is
                    // added only when no other error is present, so a row with no name does not
                    // also report a missing price.
                    if (istnieje is null && cenaWart is null && bledy.Count == 0)
                        bledy.Add("Brak ceny dla nowej potrawy.");
                    if (bledy.Count > 0)
                    { wiersze2.Add(new ImportRowDto(nr, ImportRowAction.Error, nazwa, null, bledy, Array.Empty<string>())); continue; }

                    var kategoriaIstnieje = _kategorie.Values.FirstOrDefault(x => string.Equals(x.Name, kat, StringComparison.CurrentCultureIgnoreCase)) is not null;
                    // The warning is given once per new category name; a second row in the same
                    // file with that name gets no warning, though each row still creates its own
                    // dish.
                    if (!kategoriaIstnieje && nowe.Add(kat)) ostrzezenia.Add($"Nowa kategoria «{kat}».");

                    if (istnieje is null)
                    {
                        wiersze2.Add(new ImportRowDto(nr, ImportRowAction.Add, nazwa, $"{kat} · {Money.Format(cenaWart!.Value)}", bledy, ostrzezenia));
                        // Nothing changes state during the preview; these actions run later, in
                        // file order, and the category is looked up again at that point so several
                        // rows naming the same new category share one created category.
                        do_zastosowania.Add(() =>
                        {
                            var cat = _kategorie.Values.FirstOrDefault(x => string.Equals(x.Name, kat, StringComparison.CurrentCultureIgnoreCase));
                            if (cat is null) { cat = new CategoryDto(Guid.NewGuid(), kat, _kategorie.Count + 1, null, baa.gaz.aFS(), true); _kategorie[cat.Id] = cat; }
                            var id = Guid.NewGuid();
                            // The new dish takes the tax rate closest to 10%, as SeedProductFromImport does.
                            var vat = _taxRates.Values.OrderBy(t => Math.Abs(t.RatePercent - 10m)).First();
                            var nowa = new ProductDto(id, cat.Id, nazwa, null, cenaWart!.Value, vat.Id, vat.RatePercent, null, null, null, false, _potrawy.Count + 1, true,
                                Array.Empty<PortionDto>(), Array.Empty<Guid>());
                            _potrawy[id] = nowa;
                        });
                    }
                    else if (cenaWart is { } nowaCena && nowaCena != istnieje.Price)
                    {
                        wiersze2.Add(new ImportRowDto(nr, ImportRowAction.Update, nazwa, $"{Money.Format(istnieje.Price)} → {Money.Format(nowaCena)}", bledy, ostrzezenia));
                        do_zastosowania.Add(() => _potrawy[istnieje.Id] = istnieje with { Price = nowaCena });
                    }
                    else wiersze2.Add(new ImportRowDto(nr, ImportRowAction.Unchanged, nazwa, null, bledy, ostrzezenia));
                    break;
                }
                case ImportKind.StockItems:
                {
                    var kod = Pole("Kod"); var jednostka = Pole("Jednostka");
                    var bledy = new List<string>(); var ostrzezenia = new List<string>();
                    if (kod.Length == 0) bledy.Add("Brak kodu.");
                    if (jednostka.Length > 0
                        && jednostka.ToLowerInvariant() is not ("g" or "l" or "kg" or "ml" or "lt" or "gram" or "kilogram"))
                        bledy.Add($"Nieprawidłowa jednostka «{jednostka}».");
                    // Barcode rows are only validated here; no apply action is queued for them, so
                    // Create for this kind changes nothing when applied.
                    wiersze2.Add(bledy.Count > 0
                        ? new ImportRowDto(nr, ImportRowAction.Error, kod, null, bledy, ostrzezenia)
                        : new ImportRowDto(nr, ImportRowAction.Add, kod, $"{Pole("Nazwa")} · {jednostka}", bledy, ostrzezenia));
                    break;
                }
                default:
                {
                    var produkt = Pole("Kod"); var ilosc = Pole("Ilość");
                    var bledy = new List<string>(); var ostrzezenia = new List<string>();
                    if (!_potrawy.Values.Any(p => string.Equals(p.Name, produkt, StringComparison.CurrentCultureIgnoreCase)
                            || string.Equals(p.ShortCode, produkt, StringComparison.CurrentCultureIgnoreCase)))
                        bledy.Add($"Nie ma potrawy «{produkt}».");
                    // Quantity uses the same parser as prices and must be greater than zero, so
                    // "0" is rejected; stock rows also queue no action.
                    if (!Money.TryParse(ilosc, out var wartosc) || wartosc <= 0) bledy.Add("Nieprawidłowa ilość.");
                    wiersze2.Add(bledy.Count > 0
                        ? new ImportRowDto(nr, ImportRowAction.Error, produkt, null, bledy, ostrzezenia)
                        : new ImportRowDto(nr, ImportRowAction.Update, produkt,
                            $"{Pole("Magazyn")}{Pole("Lokalizacja")} {ilosc} {Pole("Jednostka")}", bledy, ostrzezenia));
                    break;
                }
            }
            continue;

            // Column lookup is by exact header text after trimming, so a header typed with
            // different case is not found; a missing column or a short row yields an empty string
            // rather than an error.
            string Pole(string nazwa)
            {
                var ind = naglowek.IndexOf(nazwa);
                return ind >= 0 && ind < k.Length ? k[ind].Trim() : string.Empty;
            }
        }

        // The hash covers the raw uploaded bytes, including any BOM and CR characters that are
        // stripped before parsing.
        var hash = Convert.ToHexString(SHA256.HashData(bajty));
        var podglad = new ImportPreviewDto(
            rodzaj, plik.FileName, ImportFileFormat.Csv, hash,
            wiersze2.Count, wiersze2.Count(x => x.Action == ImportRowAction.Add),
            wiersze2.Count(x => x.Action == ImportRowAction.Update),
            wiersze2.Count(x => x.Action == ImportRowAction.Unchanged),
            wiersze2.Count(x => x.Action == ImportRowAction.Error),
            naglowek, wiersze2,
            Array.Empty<string>(),
            nowe.Count > 0 ? new[] { $"Utworzy {nowe.Count} kategorie: {string.Join(", ", nowe)}." } : Array.Empty<string>());
        return (podglad, do_zastosowania);
    }

    ReservationState? AktywnaRezerwacjaStolika(Guid stolikId)
    {
        var teraz = ReservationClock();
        return _stanyRezerwacji.Values
            .Where(r => r.TableId == stolikId
                && ReservationTiming.PhaseOf(r.Status, r.StartsAt, r.DurationMinutes, _ustawieniaRezerwacji.NoShowGraceMinutes, teraz) == ReservationPhase.Locked)
            .OrderBy(r => r.StartsAt)
            .FirstOrDefault();
    }

    ReservationDto DoDto(ReservationState stan)
    {
        var ustawienia = _ustawieniaRezerwacji;
        var dto = new ReservationDto(
            stan.Id, stan.TableId,
            stan.TableId is { } stolikId ? _stoliki.GetValueOrDefault(stolikId)?.Name : null,
            stan.GuestName, FormatujTelefon(stan.Phone), stan.PartySize, stan.StartsAt, stan.DurationMinutes,
            ReservationTiming.LockStart(stan.StartsAt, stan.DurationMinutes),
            ReservationTiming.NoShowAfter(stan.StartsAt, ustawienia.NoShowGraceMinutes),
            stan.Notes, stan.Status,
            ReservationTiming.PhaseOf(stan.Status, stan.StartsAt, stan.DurationMinutes, ustawienia.NoShowGraceMinutes, ReservationClock()),
            stan.SeatedAt, stan.CreatedAt, stan.CreatedBy,
            false, null, null, null, null, false, null, false);

        var preOrder = _preOrdery.GetValueOrDefault(stan.Id);
        // A pre-order with no lines counts as none for the flag and the total, but its deposit can
        // still be reported.
        dto = dto with { HasPreOrder = preOrder?.Lines is { Count: > 0 } };
        dto = dto with { PreOrderTotal = preOrder?.Lines is { Count: > 0 } ? preOrder.EstimatedTotal : null };
        // Only a deposit that has not been refunded is shown; a refunded one reports null, not
        // zero.
        dto = dto with { DepositAmount = preOrder?.Deposit is { Refunded: false } zaliczka ? zaliczka.Amount : null };
        dto = dto with { PreOrderTransferPending = stan.Status == ReservationStatus.Arrived && CzekaNaPrzeniesienie(preOrder) };
        dto = dto with { OrderId = stan.Status == ReservationStatus.Arrived ? preOrder?.OrderId : null };
        return dto;
    }

    /// <summary>
    /// A pre-order still waits for transfer if it was neither transferred nor dismissed and has
    /// either lines or a deposit with money left; an empty pre-order with a spent deposit does not
    /// wait.
    /// </summary>
    static bool CzekaNaPrzeniesienie(ReservationPreOrderDto? preOrder) =>
        preOrder is not null
        && preOrder.TransferredAt is null
        && preOrder.TransferDismissedAt is null
        && (preOrder.Lines.Count > 0 || preOrder.Deposit is { Refunded: false, Remaining: > 0m });

    public Task<ReservationPreOrderDto> DismissPreOrderAsync(Guid reservationId, string reason, string approvalPin, CancellationToken ct = default) =>
        Wykonaj(() =>
        {
            // Manager approval is checked first, so a wrong PIN fails before any reservation data
            // is looked up.
            var zatwierdzajacy = WymagajUprawnienia(Permission.ManageSettings, approvalPin, false);
            var stan = _stanyRezerwacji.GetValueOrDefault(reservationId)
                ?? throw Blad(ErrorCodes.ReservationNotFound, "Nie znaleziono rezerwacji.", System.Net.HttpStatusCode.NotFound);
            if (stan.Status != ReservationStatus.Arrived)
                throw Blad(ErrorCodes.ReservationNotSeated, "Pre-order można odrzucić tylko dla rezerwacji z gośćmi przy stoliku.", System.Net.HttpStatusCode.Conflict);

            var preOrder = _preOrdery.GetValueOrDefault(reservationId)
                ?? throw Blad(ErrorCodes.PreOrderDismissNotAllowed, "Ta rezerwacja nie ma pre-orderu.", System.Net.HttpStatusCode.UnprocessableEntity);
            if (preOrder.TransferredAt is not null)
                throw Blad(ErrorCodes.PreOrderAlreadyTransferred, "Pre-order został już przeniesiony na rachunek.", System.Net.HttpStatusCode.Conflict);
            if (preOrder.TransferDismissedAt is not null)
                throw Blad(ErrorCodes.PreOrderDismissNotAllowed, "Pre-order został już odrzucony.", System.Net.HttpStatusCode.UnprocessableEntity);
            // A remaining deposit blocks dismissal even when the pre-order has no lines, so the
            // money must be settled or refunded first.
            if (preOrder.Deposit is { } zaliczka && zaliczka.Remaining > 0)
                throw Blad(ErrorCodes.PreOrderDismissNotAllowed,
                    $"Na pre-orderze zostało {zaliczka.Remaining:0.00} zł zaliczki — najpierw ją rozlicz albo zwróć.",
                    System.Net.HttpStatusCode.UnprocessableEntity);
            // The reason is checked after all state checks and must have at least 3 characters
            // after trimming.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
                throw Blad(ErrorCodes.ReasonRequired, "Podaj powód odrzucenia (co najmniej 3 znaki).", System.Net.HttpStatusCode.UnprocessableEntity);

            // The approving manager is recorded when known; otherwise the logged-in user is.
            var kto = zatwierdzajacy?.Name ?? BiezacyUzytkownik().Name;
            // The dismissal is filed under the server's current day, while the timestamp on the
            // pre-order comes from the local clock, so the daily list and the shown time can
            // differ around midnight.
            _odrzuceniaPreOrder[reservationId] = (_serwerDzis, kto);
            var odrzucony = preOrder with { TransferDismissedAt = DateTimeOffset.Now, TransferDismissReason = reason.Trim() };
            _preOrdery[reservationId] = odrzucony;
            return odrzucony;
        });

    IReadOnlyList<DismissedPreOrderDto> OdrzuconePreOrdery(DateOnly dzien) =>
        _odrzuceniaPreOrder
            .Where(o => o.Value.Item1 == dzien)
            .Select(o => OdrzuconyPreOrder(o.Key, o.Value.Item2))
            .OrderBy(d => d.DismissedAt)
            .ToList();

    IReadOnlyList<UntransferredPreOrderDto> NieprzeniesionePreOrdery(DateOnly dzien) =>
        DoNieprzeniesionych(_stanyRezerwacji.Values.Where(r => r.Status == ReservationStatus.Arrived && r.BusinessDay == dzien));
}
