/*
 * Imports guest requests fetched from the cloud into the local database and announces each new one
 * to all connected clients through the SignalR hub. Each batch is checked for duplicates against
 * stored requests and within itself, then written with a single SaveChanges. Only after that save
 * is each request broadcast, so listeners never hear of a request that was not stored.
 */
using System;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Server.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrRequestIngestor
{
    private readonly IServiceScopeFactory _scopes;
    private readonly Microsoft.AspNetCore.SignalR.IHubContext<PosHub, Contracts.Realtime.IPosHubClient> _hub;
    private readonly TimeProvider _time;
    private readonly ILogger<QrRequestIngestor> _log;

    public QrRequestIngestor(
        IServiceScopeFactory scopes,
        Microsoft.AspNetCore.SignalR.IHubContext<PosHub, Contracts.Realtime.IPosHubClient> hub,
        TimeProvider time,
        ILogger<QrRequestIngestor> log)
    {
        _scopes = scopes;
        _hub = hub;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Buluttan gelen misafir isteklerini kaydeder ve kasaya duyurur. Aynı kimlikle daha önce
    /// alınmış istek atlanır; bilinmeyen masa kodu kodun kendisiyle, masasız kaydedilir.
    /// </summary>
    public async Task<int> IngestAsync(IReadOnlyList<QrCloudRequest> requests, CancellationToken ct)
    {
        // A new scope supplies the PosDbContext for this call and disposes it when the method
        // returns.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var ids = requests.Select(r => r.Id).ToList();
        var known = (await db.QrTableRequests.AsNoTracking().Where(r => ids.Contains(r.Id))
            .Select(r => r.Id).ToListAsync(ct)).ToHashSet();
        // Tables are keyed by the code QrTableTokens derives from their id, so an incoming
        // TableCode is matched without storing codes; ToDictionary throws if two tables yield the
        // same code.
        var tables = (await db.Tables.AsNoTracking().Select(t => new { t.Id, t.Name }).ToListAsync(ct))
            .ToDictionary(t => QrTableTokens.CodeFor(t.Id));
        var now = _time.GetUtcNow();
        var added = new List<QrTableRequest>();
        foreach (var r in requests)
        {
            // known starts with the already stored ids, and Add returns false for those and for a
            // repeat of an id earlier in this batch, so each id is inserted once.
            if (!known.Add(r.Id)) continue;
            var table = tables.GetValueOrDefault(r.TableCode);
            // Kind codes and the core enum share their numbers; an unknown code counts as a waiter call.
            var kind = (QrRequestKind)(int)(QrRequestCodes.ParseKind(r.Kind) ?? QrTableRequestKind.Waiter);
            var request = new QrTableRequest(r.Id, r.TableCode, table?.Id, table?.Name ?? r.TableCode, kind,
                r.Note, QrRequestMapping.SerializeLines(r.Lines), r.DisplayTotal, r.CreatedAt, now);
            db.QrTableRequests.Add(request);
            added.Add(request);
        }
        // An empty batch, or one made up entirely of duplicates, returns 0 without calling
        // SaveChanges or the hub.
        if (added.Count == 0) return 0;
        await db.SaveChangesAsync(ct);

        foreach (var request in added)
        {
            var open = await QrRequestMapping.OpenCountAsync(db, request.TableId, ct);
            // A failed broadcast is only logged: the request is already saved, so the loop
            // continues and the returned count still includes it.
            try { await _hub.Clients.All.TableRequestReceived(QrRequestMapping.Event(request, open, now)); }
            catch (Exception ex) { _log.LogWarning(ex, "QR isteği duyurulamadı: {Id}", request.Id); }
        }
        _log.LogInformation("QR: {Count} misafir isteği alındı", added.Count);
        return added.Count;
    }
}
