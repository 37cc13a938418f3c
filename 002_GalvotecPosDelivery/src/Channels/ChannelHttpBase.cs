using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// HTTP tabanlı kanallar için ortak temel: HttpClient üzerinden istek, Retry-After ve 2xx dışı
/// durumların <see cref="ChannelResult"/> değerine çevrilmesi. Somut kanal bu sınıfı genişletip
/// <see cref="SendAsync"/> ile istek gönderir. Ağ hataları istisna olarak sızdırılmaz; sonuç olarak
/// dönülür.
/// </summary>
public abstract class ChannelHttpBase : IDeliveryChannel
{
    protected ChannelHttpBase(HttpClient http, ILogger? logger, TimeProvider? time)
    {
        // A null client is refused here so every later send can use Http without a check; logger
        // and clock fall back to no-op and system defaults instead.
        Http = http ?? throw new ArgumentNullException(nameof(http));
        Logger = logger ?? NullLogger.Instance;
        Time = time ?? TimeProvider.System;
    }

    public abstract DeliveryChannelKind Kind { get; }

    public abstract ChannelCapabilities Capabilities { get; }

    protected HttpClient Http { get; }

    protected ILogger Logger { get; }

    protected TimeProvider Time { get; }

    public abstract Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(
        ChannelStoreContext ctx,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> AcceptAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        int preparationMinutes,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> RejectAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        RejectReason reason,
        string? note,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> MarkPreparingAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> MarkReadyAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> MarkOnTheWayAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> MarkHandedToCourierAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> MarkDeliveredAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> CancelAsync(
        ChannelStoreContext ctx,
        DeliveryOrder order,
        RejectReason reason,
        string? note,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> PushMenuAsync(
        ChannelStoreContext ctx,
        MenuSnapshot menu,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> SetItemAvailabilityAsync(
        ChannelStoreContext ctx,
        IReadOnlyList<ItemAvailabilityChange> changes,
        CancellationToken ct = default);

    public abstract Task<ChannelResult> SetStoreOpenAsync(
        ChannelStoreContext ctx,
        bool isOpen,
        TimeSpan? closeFor = null,
        CancellationToken ct = default);

    /// <summary>Gövdeyi UTF-8 JSON <see cref="StringContent"/>'e çevirir.</summary>
    protected static StringContent JsonBody(object body) =>
        new(
            JsonSerializer.Serialize(body, DeliveryJson.Lenient),
            Encoding.UTF8,
            "application/json");

    /// <summary>
    /// <paramref name="baseUrl"/> ile <paramref name="relative"/>'i tek bir "/" ile birleştirip mutlak
    /// adres üretir; sondaki/baştaki "/" farkı tek tipleştirilir.
    /// </summary>
    protected static Uri Combine(string baseUrl, string relative) =>
        new(baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/'), UriKind.Absolute);

    /// <summary>
    /// İsteği gönderir ve yanıtı <see cref="ChannelResult"/>'a çevirerek (gövdeyle birlikte) döndürür;
    /// başarısız yanıtlar uyarı olarak günlüğe yazılır. Çağıranın iptali yukarı iletilir; ağ hataları
    /// ve zaman aşımları yeniden denenebilir hata olarak döner.
    /// </summary>
    protected async Task<(ChannelResult Result, string? Body)> SendAsync(
        HttpRequestMessage request,
        string operation,
        CancellationToken ct)
    {
        // Only caller cancellation escapes this method; configuration, network and timeout
        // failures all come back as a result, so callers branch on Success rather than catching.
        try
        {
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read even on failure so it can appear, shortened, in the log line and in
            // the result message.
            var body = response.Content is null
                ? null
                : await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Classify sees the status before any logging, so the warning below fires for every
            // non-2xx answer, including non-retryable ones.
            var result = Classify(response, body, operation);
            if (!result.Success)
            {
                Logger.LogWarning(
                    "{Channel} {Operation} başarısız: HTTP {Status} {Error}",
                    Kind,
                    operation,
                    (int)response.StatusCode,
                    Truncate(body));
            }

            // The raw body is returned beside the result so a concrete channel can parse
            // successful payloads itself.
            return (result, body);
        }
        // Çağıranın iptali ağ/zaman aşımı gibi davranmamalı; yukarı sıçrat.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter checks the caller's token: a TaskCanceledException raised by an
            // HttpClient timeout, with the caller's token still live, skips this clause and is
            // reported as "timeout" below.
            throw;
        }
        catch (ChannelConfigurationException ex)
        {
            // Kimlik bilgisi çözülürken yapılandırma eksikliği: ağa çıkmadan önce reddedilir; bunu
            // "ağ hatası" diye yeniden denemeye sokmak anlamsız olurdu.
            return (ChannelResult.ConfigurationFail(ex.Message), null);
        }
        catch (Exception ex) when (
            ex is HttpRequestException
            or TaskCanceledException
            or IOException)
        {
            // Network and timeout failures are logged with the exception, while HTTP failures
            // above log only status and body.
            Logger.LogWarning(ex, "{Channel} {Operation} ağ hatası", Kind, operation);
            // Zaman aşımı ile gerçek ağ hatası ayrı hata kodlarıyla raporlanır; ikisi de geçicidir ve
            // yeniden denemeyi hak eder.
            var errorCode = ex is TaskCanceledException ? "timeout" : "network";
            // Both timeout and network errors are marked retryable; the ErrorCode lets callers
            // tell them apart without parsing the message.
            return (ChannelResult.Fail(
                $"{operation}: ağ hatası ({ex.GetType().Name}).",
                retryable: true) with { ErrorCode = errorCode }, null);
        }
    }

    /// <summary>Yanıtı sonuç sınıfına çevirir; 408, 429 ve 5xx geçici (yeniden denenebilir) sayılır.</summary>
    protected static ChannelResult Classify(
        HttpResponseMessage response,
        string? body,
        string operation)
    {
        var status = (int)response.StatusCode;
        // Any 2xx counts as success; the body is not inspected here.
        if (response.IsSuccessStatusCode)
        {
            return ChannelResult.Ok();
        }

        TimeSpan? retryAfter = null;
        if (response.Headers.RetryAfter is { } retryAfterHeader)
        {
            // Retry-After may carry either a delta or an absolute date; a date is turned into a
            // wait relative to the machine clock, so a past date yields a negative span.
            retryAfter = retryAfterHeader.Delta
                ?? (retryAfterHeader.Date is { } date
                    ? date - DateTimeOffset.UtcNow
                    : null);
        }

        // The message includes at most 300 body characters, e.g. a 1,000-character error page
        // becomes 300 characters plus an ellipsis.
        var message = $"{operation}: HTTP {status} {Truncate(body)}";
        // Only 429 gets a default wait of 30 seconds when the header is missing; 408 and 5xx keep
        // whatever the header gave, possibly null. Every other non-2xx status, including 401 and
        // 404, is final.
        return response.StatusCode switch
        {
            HttpStatusCode.TooManyRequests => ChannelResult.Fail(
                message,
                retryable: true,
                httpStatus: status,
                retryAfter: retryAfter ?? TimeSpan.FromSeconds(30)),
            HttpStatusCode.RequestTimeout => ChannelResult.Fail(
                message,
                retryable: true,
                httpStatus: status,
                retryAfter: retryAfter),
            _ when status >= 500 => ChannelResult.Fail(
                message,
                retryable: true,
                httpStatus: status,
                retryAfter: retryAfter),
            _ => ChannelResult.Fail(
                message,
                retryable: false,
                httpStatus: status),
        };
    }

    /// <summary>Uzun gövdeleri günlük ve hata mesajları için kısaltır.</summary>
    protected static string? Truncate(string? s, int max = 300) =>
        s is null || s.Length <= max ? s : s[..max] + "…";
}
