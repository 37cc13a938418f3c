/*
 * Persists multi-branch data as JSON rows in IntegrationSettings under two fixed keys: the branch
 * sync state and a single pending signed menu package. StorePendingAsync verifies an incoming
 * envelope and checks it against the host branch profile and the license tenant. It then keeps the
 * package only when its version is newer than the stored one, and writes it together with a
 * security event in one save. GetStateAsync and SaveStateAsync read and stage the sync state, and
 * the caller commits it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
///     Çok şubeli yapı yönetimi: host şube profili, imzalı menü paketinin kabulü ve
///     şube senkron durumunun saklanması.
/// </summary>
public sealed partial class BranchService
{
    /// <summary>
    /// Setting keys: SettingKey holds the serialized BranchSyncState, and PendingKey holds the one
    /// PendingRecord, which each newer package overwrites.
    /// </summary>
    const string SettingKey = "branch.config";
    const string PendingKey = "branch.pendingPackage";

    /// <summary>Tekil host şube profilini döndürür; yoksa otomatik kod ve restoran adıyla oluşturur,
    /// izleme açıksa bağlama ekler (kaydetmez).</summary>
    private async Task<Pos.Core.MultiBranch.BranchProfile> EnsureHostProfileAsync(bool track = true,
        CancellationToken ct = default)
    {
        // An untracked query lets read-only callers fetch the profile without the context watching
        // it.
        var q = track ? _db.BranchProfiles : _db.BranchProfiles.AsNoTracking();
        var p = await q.FirstOrDefaultAsync(b => b.Id == BranchProfile.SingletonId, ct);
        if (p is not null) return p;
        var s = await _settings.GetAsync(_db, ct);
        p = new BranchProfile(AutomaticCode(), s.RestaurantName);
        // With track false, a newly built profile is returned but never added, so a later
        // SaveChangesAsync will not persist it.
        if (track) _db.BranchProfiles.Add(p);
        return p;
    }

    /// <summary>
    /// Case-insensitive property matching lets stored JSON deserialize regardless of property-name
    /// casing.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Bekleyen paketi ezmez: gelen paket, mevcut bekleyenden YENİ olmalı (sürümü daha büyük);
    /// aynı ya da eski paket yan etkisiz olarak yok sayılır.</summary>
    public async Task<(Guid PackageId, long Version, DateTime IssuedAt)?> StorePendingAsync(
        Contracts.MultiBranch.MenuPackageEnvelope envelope, CancellationToken ct)
    {
        // Only the payload from verification is used afterwards; the acceptance check reads
        // tenant, branch codes and version from it.
        var (payload, _, _) = MenuPackageVerifier.Verify(envelope, _trust);
        (await EnsureHostProfileAsync(false, ct)).EnsurePackageAcceptable(
            payload.TenantId, _license.Current.License?.TenantId, payload.BranchCodes, payload.Version);
        // Example: if the pending package has version 7, an incoming 7 or 5 returns null and
        // writes nothing, while 8 replaces it.
        var existing = await LoadPendingAsync(ct);
        if (existing is not null && existing.Version >= payload.Version)
            return null; // aynı/eski: idempotent, hiçbir yan etki yok
        // The whole envelope is stored next to the extracted fields, so the signed package stays
        // available later.
        var rec = new PendingRecord { Envelope = envelope, PackageId = payload.PackageId, Version = payload.Version,
            IssuedAt = payload.IssuedAt, ReceivedAt = _clock.GetLocalNow() };
        var json = JsonSerializer.Serialize(rec, Json);
        // Upsert: the first package adds the row, and later ones rewrite it in place under the
        // branch user id.
        var s = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (s is null) _db.IntegrationSettings.Add(new IntegrationSetting(PendingKey, json, DateTimeOffset.UtcNow, IntegrationContext.BranchUserId.ToString()));
        else s.Set(json, DateTimeOffset.UtcNow, IntegrationContext.BranchUserId.ToString());
        _db.AddSecurityEvent("menu-package.pending", "MenuPackage", payload.PackageId.ToString(), new { payload.Version });
        // A single save commits the pending record and the security event together.
        await _db.SaveChangesAsync(ct);
        return (payload.PackageId, payload.Version, payload.IssuedAt);
    }

    public static async Task<BranchSyncState> GetStateAsync(PosDbContext db, CancellationToken ct = default)
    {
        var q = db.IntegrationSettings.AsNoTracking();
        var s = await q.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        // A missing row, or JSON that deserializes to null, both yield a fresh default state.
        if (s is not null)
            return JsonSerializer.Deserialize<BranchSyncState>(s.ValueJson, Json) ?? new BranchSyncState();
        return new BranchSyncState();
    }

    /// <summary>
    /// Only stages the insert or update on the given context; nothing is stored until the caller
    /// runs SaveChangesAsync.
    /// </summary>
    public static async Task SaveStateAsync(BranchSyncState state, PosDbContext db, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(state, Json);
        var s = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (s is null) db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, DateTimeOffset.UtcNow, "system"));
        else s.Set(json, DateTimeOffset.UtcNow, "system");
    }
}
