using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;

namespace Galvotec.Pos.Core.Delivery;

/// <summary>
/// Gelen arama kaydı. Kayıtlı müşteri olsun olmasın, karşılanmamış (kaçan) aramalar
/// sonradan geri aranabilsin diye saklanır.
/// </summary>
public sealed class IncomingCallRecord : Entity
{
    public const int RawMaxLength = 40;

    private IncomingCallRecord() { }

    public IncomingCallRecord(int line, string? rawNumber, string phone, DateTimeOffset receivedAt, Guid? customerId, bool isTest)
    {
        // Line numbers outside 1..99 fall back to line 1 rather than failing.
        Line = line is >= 1 and <= 99 ? line : 1;
        // Trimmed and cut to 40 characters instead of rejected, so an overlong switchboard value
        // is still recorded.
        RawNumber = string.IsNullOrWhiteSpace(rawNumber) ? null : rawNumber.Trim()[..Math.Min(rawNumber.Trim().Length, RawMaxLength)];
        Phone = Customer.NormalizePhone(phone);
        ReceivedAt = receivedAt;
        CustomerId = customerId;
        IsTest = isTest;
        State = IncomingCallState.Ringing;
    }

    public int Line { get; private set; }

    /// <summary>Santralden gelen ham değer — "Müşteri Gizli" gibi şeyler dâhil.</summary>
    public string? RawNumber { get; private set; }

    public string Phone { get; private set; }

    /// <summary>Telefon araması için hash; uygulama katmanı set eder.</summary>
    public string? PhoneLookupHash { get; private set; }
    public DateTimeOffset ReceivedAt { get; private set; }
    public Guid? CustomerId { get; private set; }
    public IncomingCallState State { get; private set; }
    public DateTimeOffset? HandledAt { get; private set; }
    public Guid? HandledByUserId { get; private set; }
    public Guid? OrderCustomerId { get; private set; }
    public bool IsTest { get; private set; }

    public void SetPhoneLookupHash(string? hash) => PhoneLookupHash = hash;

    /// <summary>
    /// Cevaplandı olarak işaretler. İlk işlem anı ve kullanıcısı korunur; müşteri kimliği
    /// boşsa siparişin müşterisiyle doldurulur.
    /// </summary>
    public void MarkAnswered(DateTimeOffset now, Guid? userId, Guid customerId)
    {
        // Answered is set from any state, unlike the other transitions, which check the current
        // state.
        State = IncomingCallState.Answered;
        // Null-coalescing assignment keeps the first handling time and user when a called-back or
        // re-answered call is answered again.
        HandledAt ??= now;
        HandledByUserId ??= userId;
        // OrderCustomerId is overwritten on every answer, while CustomerId is filled only when no
        // customer was matched on arrival.
        OrderCustomerId = customerId;
        CustomerId ??= customerId;
    }

    public bool MarkMissed(DateTimeOffset now)
    {
        // Only a ringing call can become missed; the false result lets the caller tell a no-op
        // from a change.
        if (State != IncomingCallState.Ringing) return false;
        State = IncomingCallState.Missed;
        return true;
    }

    public bool MarkCalledBack(DateTimeOffset now, Guid? userId)
    {
        // Answered calls cannot be marked called back; unlike MarkAnswered, handling time and user
        // are overwritten here.
        if (State != IncomingCallState.Ringing && State != IncomingCallState.Missed) return false;
        State = IncomingCallState.CalledBack;
        HandledAt = now;
        HandledByUserId = userId;
        return true;
    }
}
