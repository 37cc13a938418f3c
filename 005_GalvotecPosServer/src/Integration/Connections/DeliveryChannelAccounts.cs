/*
 * Lists the store's delivery-channel accounts in the cloud and saves one channel's account, over
 * an HttpClient that DeliveryRelayHost creates for each call. Both public methods first call
 * CloudClientAsync, which turns any failure other than cancellation into null. ListAsync reports
 * null as null; SaveAsync turns it into a DomainException. Each method disposes its client when it
 * returns, and cancellation by the caller always propagates unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>Облачные аккаунты магазина в каналах доставки: список и сохранение аккаунта канала.
/// HTTP-клиент к облаку даёт общий <see cref="DeliveryRelayHost"/>.</summary>
public sealed class DeliveryChannelAccounts
{
    /// <summary>Веб-умолчания сериализации, перечисления передаются строками.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly DeliveryRelayHost _relay;
    private readonly Microsoft.Extensions.Logging.ILogger<DeliveryChannelAccounts> _logger;

    public DeliveryChannelAccounts(DeliveryRelayHost relay, Microsoft.Extensions.Logging.ILogger<DeliveryChannelAccounts> logger)
    {
        _relay = relay;
        _logger = logger;
    }

    /// <summary>Аккаунты магазина во всех каналах; <c>null</c> — облако недостижимо. Сетевые ошибки,
    /// таймаут и неразбираемый ответ (без отмены вызывающим) приводят к <c>null</c>.</summary>
    public async Task<IReadOnlyList<CloudChannelStore>?> ListAsync(CancellationToken ct)
    {
        // A null client is allowed by using, so the early return below needs no separate disposal.
        using var http = await CloudClientAsync(ct);
        if (http is null)
            return null;
        try
        {
            // A JSON body of literally null becomes an empty list, so a null result only ever
            // means the cloud could not be reached or read.
            return await http.GetFromJsonAsync<List<CloudChannelStore>>(Galvotec.Pos.Server.Properties.Strings._3eceb6a5, JsonOptions, ct)
                   ?? new List<CloudChannelStore>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                    && !ct.IsCancellationRequested)
        {
            // The filter applies only when the caller has not cancelled: an HttpClient timeout
            // surfaces as TaskCanceledException with ct still live, so it is logged and mapped to
            // null, while caller cancellation escapes the catch.
            _logger.LogInformation(Galvotec.Pos.Server.Properties.Strings._4195cc24, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>Сохранение аккаунта магазина в канале. Недоступность облака и отказ 401 — доменная ошибка;
    /// прочие отказы облака — ошибка проверки с текстом ошибки облака или кодом ответа.</summary>
    public async Task<CloudChannelStore> SaveAsync(
        DeliveryChannelKind channel,
        string channelStoreId,
        Dictionary<string, string> credentials,
        bool enabled,
        CancellationToken ct)
    {
        // An unreachable cloud gives the same domain error code as a failed PUT or a 401 below,
        // each with its own message resource.
        using var http = await CloudClientAsync(ct)
                         ?? throw new DomainException(Galvotec.Pos.Server.Properties.Strings._170fe6bf, Galvotec.Pos.Server.Properties.Strings._4d74ae32);
        HttpResponseMessage resp;
        try
        {
            // The path is the resource prefix followed by the enum member name, e.g. a channel
            // value's ToString(). Web defaults serialize the anonymous body with camelCase names
            // channelStoreId, credentials and enabled.
            resp = await http.PutAsJsonAsync(
                $"{Galvotec.Pos.Server.Properties.Strings._35b8e0f2}{channel}",
                new { channelStoreId, credentials, enabled },
                JsonOptions,
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                    && !ct.IsCancellationRequested)
        {
            throw new DomainException(Galvotec.Pos.Server.Properties.Strings._170fe6bf, Galvotec.Pos.Server.Properties.Strings._b2e4839f);
        }
        using (resp)
        {
            if (resp.IsSuccessStatusCode)
                return (await resp.Content.ReadFromJsonAsync<CloudChannelStore>(JsonOptions, ct))!;
            string? error = null;
            try
            {
                // A failure body is read as a generic JSON element so a missing or differently
                // shaped error property leaves error null instead of throwing.
                var body = await resp.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, ct);
                error = body.TryGetProperty(Galvotec.Pos.Server.Properties.Strings._8a2791e3, out var e) ? e.GetString() : null;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // тело отказа не разбирается как конверт ошибки — ниже сообщается только код
            }
            // Only 401 becomes a DomainException. Any other status becomes a validation error
            // under a single key. With no error text, the message is built from the status number,
            // e.g. 409 placed between two resource strings.
            throw resp.StatusCode != HttpStatusCode.Unauthorized
                ? new RequestValidationException(new Dictionary<string, string[]>
                {
                    [Galvotec.Pos.Server.Properties.Strings._d9ee009c] = [error ?? Galvotec.Pos.Server.Properties.Strings._896d7fb9 + (int)resp.StatusCode + Galvotec.Pos.Server.Properties.Strings._e25275a2],
                })
                : new DomainException(Galvotec.Pos.Server.Properties.Strings._170fe6bf, Galvotec.Pos.Server.Properties.Strings._ed81546c);
        }
    }

    /// <summary>Облачный клиент от <see cref="DeliveryRelayHost.CreateCloudClientAsync"/>; <c>null</c> — облако
    /// недостижимо. Любая ошибка, кроме отмены, сводится к <c>null</c>.</summary>
    private async Task<HttpClient?> CloudClientAsync(CancellationToken ct)
    {
        try
        {
            // OperationCanceledException is excluded from the catch below, so cancellation reaches
            // the caller instead of becoming null.
            return await _relay.CreateCloudClientAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation(Galvotec.Pos.Server.Properties.Strings._364c7332, ex.GetType().Name);
            return null;
        }
    }
}
