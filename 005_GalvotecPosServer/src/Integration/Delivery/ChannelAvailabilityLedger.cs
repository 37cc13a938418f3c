using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>Stan dostępności pozycji na kanałach dostaw: co i na jakie kanały poszło oraz z jakim wynikiem.
///   Trwały (IntegrationSetting, klucz <see cref="SettingKey"/>).</summary>
public sealed class ChannelAvailabilityLedger
{
    public const string SettingKey = "delivery.availability.sent";

    /// <summary>
    /// Enums are written as strings, so renaming an enum member breaks reading of stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>productId → kod pozycji, żądany i potwierdzony stan oraz wynik per kanał.</summary>
    public Dictionary<Guid, Entry> Products { get; set; } = new();

    /// <summary>Kanały użyte w ostatnim przyjętym wysłaniu. Stary JSON bez pola → inicjalizator.</summary>
    public List<DeliveryChannel> Channels { get; set; } = new();

    /// <summary>Czy dla pozycji ostatnio potwierdzono sold-out.</summary>
    public bool SentSoldOut(Guid productId)
        => Products.TryGetValue(productId, out var e) && e.SoldOut;

    /// <summary>Wiersze „Kanały” dla pojedynczej pozycji. Gdy łącznik nie działa — same kanały bez stanów;
    ///   brak wpisu albo stan różny od bieżącego stanu POS (<paramref name="wantedSoldOut"/>) — wiersze
    ///   niewysłane; inaczej stan i wynik pozycji per kanał.</summary>
    public IReadOnlyList<ChannelAvailabilityStatusDto> ChannelsFor(Guid productId, bool wantedSoldOut, bool running)
    {
        Products.TryGetValue(productId, out var e);
        // Łącznik nie działa: kanały pozycji i zbiorcza lista kanałów, bez stanów.
        if (!running)
        {
            // Entry channels are unioned with the shared list so an item sent to a channel that
            // later dropped out still shows a row.
            var chosenInactive = e?.Channels.Select(c => c.Channel) ?? [];
            return chosenInactive.Union(Channels).Distinct()
                .Select(c => new ChannelAvailabilityStatusDto(c, DeliveryTimingSlots.Inactive, null, null))
                .ToList();
        }
        // An item never sent needs rows only when it should be sold out; an available item with no
        // entry is the default and shows none.
        if (e == null)
            return wantedSoldOut
                ? Channels.Select(c => new ChannelAvailabilityStatusDto(c, DeliveryTimingSlots.Unsent, null, null)).ToList()
                : [];
        // Ani potwierdzony, ani żądany stan nie odpowiada bieżącemu stanowi POS: wysłanie jeszcze nie poszło.
        if (e.SoldOut != wantedSoldOut && e.Attempted != wantedSoldOut)
            return e.Channels.Select(c => c.Channel).Union(Channels).Distinct()
                .Select(c => new ChannelAvailabilityStatusDto(c, DeliveryTimingSlots.Unsent, null, null)).ToList();
        // Here the stored per-channel rows are returned as they are, including NotApplicable rows
        // for the virtual channel.
        return e.Channels.Select(c => new ChannelAvailabilityStatusDto(c.Channel, c.State, c.Error, c.At)).ToList();
    }

    /// <summary>Czy któryś kanał wymaga uwagi: wysłanie niewysłane, oczekujące albo odrzucone.</summary>
    public static bool NeedsAttention(IReadOnlyList<ChannelAvailabilityStatusDto> channels)
        => channels.Any(c => c.State is DeliveryTimingSlots.Unsent or DeliveryTimingSlots.Pending
                          or DeliveryTimingSlots.Rejected);

    /// <summary>Zaksięgowanie zakończonej operacji. Operacja nieprzyjęta oznacza wszystkie znane kanały
    ///   pozycji jako odrzucone. Przyjęta: per kanał — błąd = rejected, przyjęty i zakolejkowany bez
    ///   <c>UnmappedItems</c> = ok, inaczej pending; kanał wirtualny ma własny stan. Potwierdzony stan pozycji
    ///   zmienia się, gdy żaden kanał (poza wirtualnym) nie zgłosił błędu.</summary>
    public void Apply(IReadOnlyList<(Guid ProductId, string Code, bool SoldOut)> sent,
        RelayOperationResult result, DateTimeOffset at)
    {
        // The shared channel list is replaced only by an accepted result; after a rejected
        // operation it still names the channels of the last accepted send.
        if (result.Accepted)
            Channels = result.Channels.Select(c => (DeliveryChannel)c.Channel).Distinct().ToList();
        foreach (var (productId, code, isSoldOut) in sent)
        {
            if (!Products.TryGetValue(productId, out var entry))
                Products[productId] = entry = new Entry();
            entry.Code = code;
            entry.Attempted = isSoldOut;
            entry.At = at;
            if (!result.Accepted)
            {
                // A rejected operation reports no channels, so the entry keeps its known channels
                // plus the last accepted channel list, all marked rejected with the same error.
                entry.Channels = entry.Channels.Select(c => c.Channel).Union(Channels).Distinct()
                    .Select(c => new ChannelEntry(c, DeliveryTimingSlots.Rejected,
                        result.Error ?? DeliveryMenuIssue.ContractViolation, at)).ToList();
                continue;
            }
            entry.Channels = result.Channels.Select(c => new ChannelEntry((DeliveryChannel)c.Channel,
                c.Channel == DeliveryChannelKind.VirtualSimulation ? DeliveryTimingSlots.NotApplicable
                : c.Error != null ? DeliveryTimingSlots.Rejected
                : !c.UnmappedItems.Contains(code, StringComparer.Ordinal) && c.Queued
                    ? DeliveryTimingSlots.Ok
                    : DeliveryTimingSlots.Pending,
                c.Channel == DeliveryChannelKind.VirtualSimulation ? null : c.Error, at)).ToList();
            // The confirmed state moves only when no real channel reported an error; the virtual
            // channel is ignored, so a simulation failure never blocks confirmation. Attempted was
            // already set above, so a partial failure leaves Attempted different from SoldOut.
            if (result.Channels.All(c => c.Error == null
                    || c.Channel == DeliveryChannelKind.VirtualSimulation))
                entry.SoldOut = isSoldOut;
        }
    }

    /// <summary>Pozycje z kanałami w stanie pending (bez pozycji z <paramref name="skip"/> i tych, których
    ///   żądany stan różni się od potwierdzonego), pogrupowane per kanał; przy podanym
    ///   <paramref name="triedBefore"/> tylko próby nie późniejsze.</summary>
    public IReadOnlyList<(DeliveryChannel Channel, List<(Guid ProductId, string Code, bool SoldOut)> Items)>
        UnmappedRetries(DateTimeOffset? triedBefore, IReadOnlySet<Guid> skip)
        => Products.Where(p => !skip.Contains(p.Key) && p.Value.Attempted == p.Value.SoldOut)
            .SelectMany(p => p.Value.Channels.Where(c => c.State == DeliveryTimingSlots.Pending
                    && (!triedBefore.HasValue || c.At <= triedBefore.GetValueOrDefault()))
                .Select(c => (c.Channel, (p.Key, p.Value.Code, p.Value.SoldOut))))
            .GroupBy(x => x.Channel).Select(g => (g.Key, g.Select(x => x.Item2).ToList())).ToList();

    /// <summary>Zaksięgowanie ponownego wysłania dla JEDNEGO kanału. Wiersze innych kanałów zostają
    ///   w spokoju; pozycje bez wpisu są pomijane.</summary>
    public void ApplyChannel(
        IReadOnlyList<(Guid ProductId, string Code, bool SoldOut)> sent,
        DeliveryChannel channel, RelayOperationResult result, DateTimeOffset at)
    {
        var summary = result.Accepted
            ? result.Channels.FirstOrDefault(c => (DeliveryChannel)c.Channel == channel)
            : null;
        foreach (var (productId, code, _) in sent)
        {
            if (!Products.TryGetValue(productId, out var entry)) continue;
            // With no summary (operation not accepted, or the channel missing from the reply) the
            // row stays pending so it is retried, rather than being marked rejected as in Apply.
            var state = summary == null ? DeliveryTimingSlots.Pending
                : summary.Error != null ? DeliveryTimingSlots.Rejected
                : summary.UnmappedItems.Contains(code, StringComparer.Ordinal) || !summary.Queued
                    ? DeliveryTimingSlots.Pending : DeliveryTimingSlots.Ok;
            // Only the row for this channel is replaced; if the entry has no row for it, nothing
            // is added.
            entry.Channels = entry.Channels.Select(c => c.Channel != channel ? c
                : new ChannelEntry(channel, state, summary?.Error, at)).ToList();
        }
    }

    /// <summary>Odrzucenie zmiany dostępności przez kanał (poza wirtualnym): pozycje (bez opcji) o tym kodzie,
    ///   których potwierdzony i żądany stan odpowiada zgłoszonemu, dostają na tym kanale stan rejected.
    ///   Wynik: id pozycji, których stan się zmienił.</summary>
    public IReadOnlyList<Guid> ApplyFailure(RelayItemAvailabilityFailedEnvelope env)
    {
        var changed = new List<Guid>();
        // The virtual channel has no state of its own to reject, so its failures change nothing.
        if (env.Channel == DeliveryChannelKind.VirtualSimulation) return changed;
        var channel = (DeliveryChannel)env.Channel;
        foreach (var item in env.Items.Where(i => !i.IsOption))
        {
            foreach (var (productId, entry) in Products.Where(p => p.Value.Code == item.Code))
            {
                // Only entries whose confirmed state matches the failed request and have no newer
                // differing attempt are marked; a failure for an older request must not overwrite
                // the result of a later one.
                if (entry.SoldOut != !item.WantedAvailable || entry.Attempted != entry.SoldOut) continue;
                // The channel row is replaced, or added if missing, and the list is re-sorted by
                // channel so the order stays stable.
                entry.Channels = entry.Channels.Where(c => c.Channel != channel)
                    .Append(new ChannelEntry(channel, DeliveryTimingSlots.Rejected,
                        env.Message ?? env.Reason, env.At))
                    .OrderBy(c => c.Channel).ToList();
                changed.Add(productId);
            }
        }
        return changed;
    }

    /// <summary>Wczytanie stanu. Brak/uszkodzony wpis = świeży stan.</summary>
    public static async Task<ChannelAvailabilityLedger> LoadAsync(PosDbContext db, CancellationToken ct)
    {
        // Read without tracking; SaveAsync loads the row again with tracking to update it.
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == SettingKey).Select(s => s.ValueJson).FirstOrDefaultAsync(ct);
        // A missing or blank value and JSON that fails to parse all yield an empty ledger, so a
        // damaged setting resets the state instead of failing the load.
        if (string.IsNullOrWhiteSpace(json))
            return new ChannelAvailabilityLedger();
        try
        {
            return JsonSerializer.Deserialize<ChannelAvailabilityLedger>(json, JsonOptions)
                ?? new ChannelAvailabilityLedger();
        }
        catch (JsonException)
        {
            return new ChannelAvailabilityLedger();
        }
    }

    /// <summary>Zapis stanu (upsert IntegrationSettings).</summary>
    public async Task SaveAsync(PosDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(this, JsonOptions);
        // Two concurrent first saves can both find no row and both insert.
        var existing = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        if (existing == null)
            db.IntegrationSettings.Add(new Galvotec.Pos.Core.Settings.IntegrationSetting(SettingKey, json, now, "system"));
        else
            existing.Set(json, now, "system");
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Stan pozycji: kod, potwierdzony i żądany stan, czas ostatniej próby i wynik per kanał.</summary>
    public sealed class Entry
    {
        public string Code { get; set; } = string.Empty;
        /// <summary>Ostatnio potwierdzony stan sold-out.</summary>
        public bool SoldOut { get; set; }
        /// <summary>Stan żądany w ostatniej próbie wysłania.</summary>
        public bool Attempted { get; set; }
        public DateTimeOffset At { get; set; }
        /// <summary>Stany per kanał.</summary>
        public List<ChannelEntry> Channels { get; set; } = new();
    }

    /// <summary>Stan i wynik pozycji na JEDNYM kanale (<see cref="DeliveryTimingSlots"/>).</summary>
    public sealed record ChannelEntry(
        DeliveryChannel Channel, string State, string? Error, DateTimeOffset At);
}
