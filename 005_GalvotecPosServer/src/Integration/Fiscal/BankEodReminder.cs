/*
 * Keeps a failed bank end-of-day as a single JSON row under a fixed integration-setting key,
 * reports whether one is pending, and lets an authorized operator retry it. SetPendingAsync
 * creates or overwrites that row and queues a security event, but saving is left to the caller.
 * StatusAsync reads the row untracked and reports it as pending whenever it exists. RetryAsync
 * checks permissions and gateway support and then calls the gateway. Only on success does it
 * remove the row, log the retry, save, and return fresh status.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Fiscal;
/// <summary>
/// Banka gün sonu hatırlatıcısı — yapılamamış banka gün sonu IntegrationSetting
/// "fiscal.bank-eod-pending" kaydında tutulur; durum okunabilir ve yetkili izniyle
/// tekrar denenebilir.
/// </summary>
public static class BankEodReminder
{
    /// <summary>
    /// All three methods look up the row by this key, so the reminder holds at most one pending day
    /// at a time.
    /// </summary>
    public const string SettingKey = "fiscal.bank-eod-pending";

    private sealed record Record(DateOnly BusinessDate, string Message, DateTimeOffset At);

    /// <summary>Uyarılar içinden banka gün sonu uyarısını döndürür.</summary>
    public static string? BankWarningOf(IEnumerable<string> warnings) =>
        warnings.FirstOrDefault(w => w.StartsWith("bank-eod:", StringComparison.Ordinal));

    /// <summary>Banka gün sonu bekleyen olarak işaretlenir (kaydetme çağırana bırakılır).</summary>
    public static async Task SetPendingAsync(
        PosDbContext db, DateOnly day, string message, DateTimeOffset now, string by, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(new Record(day, message, now), PosJson.Options);
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        // A second call overwrites the earlier date and message instead of adding another row.
        if (row is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        }
        else
        {
            row.Set(json, now, by);
        }

        // The event goes into the same context, so the caller's save persists it together with the
        // row.
        db.AddSecurityEvent("BankEodReminder", "BankEodPending", day.ToString("yyyy-MM-dd"), new { Message = message });
    }

    /// <summary>Hatırlatıcı durumu (kimlik doğrulama gerektirmez).</summary>
    public static async Task<BankEodStatusDto> StatusAsync(
        PosDbContext db, IFiscalGateway fiscal, CancellationToken ct)
    {
        var row = await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        var rec = row is null ? null : JsonSerializer.Deserialize<Record>(row.ValueJson, PosJson.Options);
        return new BankEodStatusDto(
            fiscal.SupportsBankEndOfDay,
            Pending: rec is not null,
            rec?.BusinessDate,
            rec?.Message,
            rec?.At);
    }

    /// <summary>"Şimdi tekrar dene" — yetkili izni gerekir; başarılıysa hatırlatıcı kaldırılır,
    /// başarısızsa olduğu gibi kalır.</summary>
    public static async Task<BankEodStatusDto> RetryAsync(
        PosDbContext db, IFiscalGateway fiscal, OpContextFactory contexts, CancellationToken ct)
    {
        var op = await contexts.CreateAsync("BankEodRetry", ct: ct);
        // Either permission is enough, and a denial always names TakePayment.
        if (!op.Has(Permission.ManageSettings) && !op.Has(Permission.TakePayment))
        {
            throw new PermissionDeniedException(Permission.TakePayment);
        }

        if (!fiscal.SupportsBankEndOfDay)
        {
            throw new DomainException("Bu ödeme/POS sağlayıcısı banka gün sonu (99) desteklemiyor.", ["bank.eod.unsupported"]);
        }

        // The gateway is called before any database change, so a failed retry throws and leaves
        // the reminder intact.
        var eod = await fiscal.BankEndOfDayAsync(ct);
        if (!eod.Success)
        {
            // When the gateway returns no message, "gateway-unavailable" becomes the error code.
            throw new DomainException("Banka gün sonu tekrar denenemedi.", [eod.Message ?? "gateway-unavailable"]);
        }

        // Hatırlatıcı kapanır — banka gün sonu artık yapıldı.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        if (row is not null)
        {
            db.IntegrationSettings.Remove(row);
        }

        db.AddSecurityEvent("BankEodRetry", "BankEodRetried", fiscal.DeviceId, new { op.UserName });
        // This single save persists both the row removal and the retry event.
        await db.SaveChangesAsync(ct);

        // Status is re-read after saving, so a successful retry reports Pending as false.
        return await StatusAsync(db, fiscal, ct);
    }
}
