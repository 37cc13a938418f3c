using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Sunucu → yetkili istemciler. POS’tan gelen transaction dolunca bu olay yayınlanır.
/// İstemci ilgili siparişi <c>loyaltyPending: true</c> ile yeniden indirir.
/// </summary>
public sealed record LoyaltyTransactionEvent(
    Guid TransactionId,
    Guid OrderId,
    LoyaltyTransactionKind Kind,
    LoyaltyTransactionStatus Status,
    decimal Amount,
    Guid? PaymentId,
    string? ErrorCode,
    DateTimeOffset At);

/// <summary>
/// Server → yetkili client'lar. Sunucunun lisans durumu değiştiğinde broadcast
/// edilir; client'lar polling yerine push alır (anında UI + write policy
/// güncellemeleri). Bkz. <c>docs/SERVER_MONITORING_PLAN.md</c> §F.1.4.
/// </summary>
public sealed record LicenseStatusChangedEvent(
    LicenseStateCode State,
    string Message,
    bool IsOperational,
    bool IsRestricted,
    DateTimeOffset At,
    bool? FiscalLinkClosed = null,
    string? FiscalLinkMessage = null);

/// <summary>
/// Mutfağa basılan (yeni ticket / ek) siparişlerin push'u — F.2.3. ESC/POS LAN
/// printer yolu varsa client bunu dinler ve yazıcıya doğrudan basar (Electron
/// debug penceresi closed olsa bile çalışır). Bridge yoksa client fetch yapıp
/// IPC üzerinden basar.
/// </summary>
public sealed record KitchenLinesReadyEvent(
    Guid OrderId,
    int OrderNo,
    Guid? TableId,
    string? TableName,
    OrderType OrderType,
    Guid WaiterUserId,
    IReadOnlyList<KitchenReadyLine> Lines,
    DateTimeOffset At);

/// <summary>
/// One entry of KitchenLinesReadyEvent.Lines. It carries names rather than only ids, so the client
/// can print the kitchen ticket from the push alone without fetching the order. PortionName is null
/// when the product has no portion. Quantity is decimal, so fractional amounts such as 0.5 reach
/// the printer unchanged.
/// </summary>
public sealed record KitchenReadyLine(
    Guid LineId,
    string ProductName,
    string? PortionName,
    decimal Quantity);

/// <summary>
/// Admin UpdateDesktopUser(isActive=false) başarılı dönünce yayılır (F.3.F).
/// Hedef cihazda o anda SignalR bağlı client logout + forced-logout overlay'i tetikler.
/// Payload sade — owner ve settings kullanıcı eşleşmesi FE tarafında yapılır
/// (Contracts asembly'sine Device'tan bağımlılık sokmamak için).
/// </summary>
public sealed record DeviceDeactivatedEvent(
    Guid DeviceId,
    DateTimeOffset At);
