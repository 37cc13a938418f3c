/*
 * Holds a customer request from a table QR menu and the staff decision on it, plus an hourly view
 * and click counter. A request arrives Delivered and open. Exactly one of Accept (orders only),
 * Reject, or MarkSeen (non-orders only) closes it and records who handled it. Each status set this
 * way is copied into CloudPending, which MarkCloudSynced clears once the cloud confirms that same
 * status. Text inputs pass through Trim, which also turns blank text into null.
 */
namespace Galvotec.Pos.Core.QrMenu;

/// <summary>
/// Masadaki QR menüden müşterinin gönderdiği talep (sipariş veya garson
/// çağrısı). Personel onayına kadar POS'a hiçbir etki etmez; onaylanırsa
/// gerçek bir sipariş doğar.
/// </summary>
public sealed class QrTableRequest
{
    /// <summary>Not alanı en fazla 140 karakterdir.</summary>
    public const int NoteMaxLength = 140;
    public const int NameMaxLength = 100;

    public string TableCode { get; private set; } = "";
    public string TableName { get; private set; } = "";

    private QrTableRequest()
    {
    }

    public QrTableRequest(
        Guid id,
        string tableCode,
        Guid? tableId,
        string tableName,
        QrRequestKind kind,
        string? note,
        string linesJson,
        decimal? displayTotal,
        DateTimeOffset createdAt,
        DateTimeOffset receivedAt)
    {
        Id = id;
        TableCode = tableCode;
        TableId = tableId;
        // A blank or whitespace-only table name is stored as "?"; longer names keep their first
        // 100 characters. TableCode is stored as given.
        TableName = Trim(tableName, NameMaxLength) ?? "?";
        Kind = kind;
        Note = Trim(note, NoteMaxLength);
        LinesJson = linesJson;
        DisplayTotal = displayTotal;
        CreatedAt = createdAt;
        ReceivedAt = receivedAt;
        // New requests start as Delivered, and that status is queued for the cloud at once.
        Status = QrRequestStatus.Delivered;
        CloudPending = QrRequestStatus.Delivered;
    }

    public Guid Id { get; private set; }
    public Guid? TableId { get; private set; }
    public QrRequestKind Kind { get; private set; }
    public QrRequestStatus Status { get; private set; }
    public string? Note { get; private set; }
    public string LinesJson { get; private set; }
    /// <summary>Müşterinin gördüğü toplam (kampanyasız); POS ekranı için.</summary>
    public decimal? DisplayTotal { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset ReceivedAt { get; private set; }
    public DateTimeOffset? HandledAt { get; private set; }
    public Guid? HandledByUserId { get; private set; }
    public string? HandledByName { get; private set; }
    public Guid? OrderId { get; private set; }
    /// <summary>Reddedilme / müşteri bilgilendirme notu.</summary>
    public string? Message { get; private set; }
    /// <summary>
    /// Müşterinin bir sonraki poll'unda görebilmesi için buluta henüz
    /// iletilmemiş durum burada bekler.
    /// </summary>
    public QrRequestStatus? CloudPending { get; private set; }

    /// <summary>
    /// Only New and Delivered count as open; every handling method checks this first, so a closed
    /// request cannot be handled a second time.
    /// </summary>
    public bool IsOpen => Status is QrRequestStatus.New or QrRequestStatus.Delivered;

    public void Accept(Guid orderId, Guid userId, string? userName, DateTimeOffset now)
    {
        EnsureOpen();
        if (Kind != QrRequestKind.Order)
        {
            throw new InvalidOperationException("Yalnız sipariş onaylanır.");
        }

        Status = QrRequestStatus.Accepted;
        OrderId = orderId;
        Handled(userId, userName, now);
    }

    public void Reject(string? reason, Guid userId, string? userName, DateTimeOffset now)
    {
        EnsureOpen();
        // Rejecting an order gives Rejected, while rejecting any other kind gives Cancelled; the
        // reason goes into Message.
        Status = Kind == QrRequestKind.Order ? QrRequestStatus.Rejected : QrRequestStatus.Cancelled;
        Message = Trim(reason, NoteMaxLength);
        Handled(userId, userName, now);
    }

    /// <summary>Garson çağrısı tamamlandı.</summary>
    public void MarkSeen(Guid userId, string? userName, DateTimeOffset now)
    {
        EnsureOpen();
        if (Kind == QrRequestKind.Order)
        {
            throw new InvalidOperationException("Sipariş onaylanır ya da reddedilir.");
        }

        Status = QrRequestStatus.Done;
        Handled(userId, userName, now);
    }

    /// <summary>
    /// No open check here, so the message can still be changed after the request is closed.
    /// </summary>
    public void SetMessage(string? message) => Message = Trim(message, NoteMaxLength);

    /// <summary>Bulut bu durumu aldı (değilse bir sonraki sync'te tekrar denenir).</summary>
    public void MarkCloudSynced(QrRequestStatus sent)
    {
        // The acknowledgement clears the flag only when it matches the pending state. Example:
        // Delivered is sent, then the request is accepted before the reply arrives; the late
        // Delivered acknowledgement leaves Accepted pending.
        if (CloudPending == sent)
        {
            CloudPending = null;
        }
    }

    private void Handled(Guid userId, string? userName, DateTimeOffset now)
    {
        HandledAt = now;
        HandledByUserId = userId;
        // The handler name is capped at 60 characters.
        HandledByName = Trim(userName, 60);
        CloudPending = Status;
    }

    private void EnsureOpen()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("İstek zaten kapanmış.");
        }
    }

    private static string? Trim(string? v, int max)
    {
        // Example: "  hi  " becomes "hi", "   " becomes null, and a 150-character note keeps its
        // first 140 characters.
        string? s = v?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        return s.Length <= max ? s : s[..max];
    }
}

/// <summary>Saatlik gösterim / tıklanma sayacı (buluttan toplanan).</summary>
public sealed class QrMenuStat
{
    private QrMenuStat()
    {
    }

    public QrMenuStat(DateOnly day, byte hour, byte itemType, Guid itemId, int views, int clicks)
    {
        Day = day;
        Hour = hour;
        ItemType = itemType;
        ItemId = itemId;
        Views = views;
        Clicks = clicks;
    }

    public DateOnly Day { get; private set; }
    public byte Hour { get; private set; }
    public byte ItemType { get; private set; }
    public Guid ItemId { get; private set; }
    public int Views { get; private set; }
    public int Clicks { get; private set; }

    /// <summary>
    /// Replaces both counters rather than adding to them, so the latest values received win.
    /// </summary>
    public void Set(int views, int clicks)
    {
        Views = views;
        Clicks = clicks;
    }
}
