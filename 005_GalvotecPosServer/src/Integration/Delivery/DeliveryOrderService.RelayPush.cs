/*
 * Stores the delivery auto-accept setting and pushes channel order status changes to the courier
 * relay. SetAutoAcceptAsync checks permission, serializes the DTO and upserts one setting row.
 * PushStatusToRelayAsync sends the update, passes permanent rejections to ApplyOrderRejectAsync,
 * and otherwise saves the relay error on the order only when it changed. RunSafelyAsync wraps
 * background work.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    private const string Area = "delivery";

    /// <summary>Oto-onay ayarının veritabanındaki kaydı.</summary>
    private const string AutoAcceptSettingKey = IntegrationSetting.DeliveryAutoAccept;

    /// <summary>Arka plan işi: log yaz, yut.</summary>
    private async Task RunSafelyAsync(Func<Task> action)
    {
        // Every exception, cancellation included, is logged and swallowed, so a failed background
        // job never reaches its caller.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Paket servis arka plan işi başarısız.");
        }
    }

    /// <summary>Yeni siparişlerin otomatik onay ayarını kaydeder.</summary>
    public async Task<DeliveryAutoAcceptDto> SetAutoAcceptAsync(DeliveryAutoAcceptDto dto, CancellationToken ct)
    {
        var ctx = await _opContexts.CreateAsync(Area, false, ct);
        ctx.Require(Permission.ManageMenu);
        var json = JsonSerializer.Serialize(dto, JsonOptions);

        // Upsert by key: a missing row is created, an existing one is overwritten, both stamped
        // with the same time and user.
        var row = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == AutoAcceptSettingKey, ct);
        if (row is null)
        {
            _db.IntegrationSettings.Add(new IntegrationSetting(AutoAcceptSettingKey, json, ctx.Now, ctx.UserName));
        }
        else
        {
            row.Set(json, ctx.Now, ctx.UserName);
        }

        await _db.SaveChangesAsync(ct);
        // Returns the input DTO as given, not a value read back from storage.
        return dto;
    }

    /// <summary>Durum değişikliğini kurye platformuna iletir; kalıcı ret ayrıca işlenir, diğer hatalar siparişe yazılır.</summary>
    private async Task PushStatusToRelayAsync(ChannelOrder co, ChannelOrderStatus to, int? preparationMinutes, RejectReason? reason, string? note, CancellationToken ct)
    {
        RelayStatusResult result;
        try
        {
            result = await _relay.SendStatusAsync(new RelayStatusUpdate
            {
                UpdateId = BuildUpdateId(co.RelayOrderId, to),
                OrderId = co.RelayOrderId,
                Status = (Galvotec.Pos.Delivery.Model.DeliveryOrderStatus)to,
                PreparationMinutes = preparationMinutes,
                Reason = reason,
                Note = note
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-cancellation failures become a transient result so they share the error path
            // below, while cancellation still propagates.
            result = RelayStatusResult.Transient(ex.Message);
        }

        // Queued or duplicate results count as success, so error stays null and clears a
        // previously stored error.
        string? error = !result.Accepted && !result.Queued && !result.Duplicate
            ? result.Error ?? "Kurye platformu durumu kabul etmedi."
            : null;
        if (error is not null)
        {
            _log.LogWarning("Kurye durum iletimi başarısız: {RelayOrderId} {Status} {Error}", co.RelayOrderId, to, error);
        }

        // A permanent rejection returns early, so LastRelayError is not written for it.
        if (result.IsPermanentRejection())
        {
            await ApplyOrderRejectAsync(co.RelayOrderId, (Galvotec.Pos.Delivery.Model.DeliveryOrderStatus)to, error, result.CurrentStatus, DateTimeOffset.UtcNow, ct);
            return;
        }

        // Two successes in a row both give null here, so the second skips the save.
        if (co.LastRelayError == error)
        {
            return;
        }

        co.SetRelayError(error, _clock.Now);
        await _db.SaveChangesAsync(ct);
    }
}
