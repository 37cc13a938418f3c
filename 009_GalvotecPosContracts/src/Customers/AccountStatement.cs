namespace Galvotec.Pos.Contracts.Customers;

/// <summary>
/// Cari hesap ekstresi: müşterinin hareketlerini kronolojik listeler.
/// Alış = Debit (borç ↑), tahsilat/ödeme = Credit (bakiye ↓).
///
/// <para>
/// <b>Sayfalama</b>: <c>Entries</c> yalnızca <c>From</c>/<c>To</c>
/// penceresindeki hareketlerin bir sayfasını içerir; <c>TotalEntries</c>
/// dönem içi toplam hareket sayısı, <c>HasMore</c> sonraki sayfanın
/// varlığıdır. <c>OpeningBalance</c> dönem başındaki bakiyedir.
/// </para>
/// </summary>
public sealed record CustomerAccountStatementDto(
    Guid CustomerId,
    string CustomerName,
    bool IsAccountEnabled,
    decimal? CreditLimit,
    decimal Balance,                         // şimdiki
    DateOnly? From, DateOnly? To,            // dönem filtresi
    decimal OpeningBalance,                  // dönem başındaki
    IReadOnlyList<CustomerAccountEntryDto> Entries,  // dönem içi
    int TotalEntries = 0,                    // dönem içi toplam (sayfalamadan bağımsız)
    bool HasMore = false);                   // sonraki sayfa var mı

/// <summary>
/// One statement line. Debit raises the balance and Credit lowers it, so Balance should equal the
/// previous line's Balance plus Debit minus Credit. Example: with an OpeningBalance of 100, a
/// purchase with Debit 40 gives a Balance of 140, and a following collection with Credit 60 gives
/// 80. OrderId and OrderNo point to the purchase document, and Method holds the collection method.
/// </summary>
public sealed record CustomerAccountEntryDto(
    DateTimeOffset At,
    CustomerAccountEntryKind Kind,
    string Description,
    decimal Debit,            // alış (bakiyeyi artırır)
    decimal Credit,           // tahsilat/ödeme (bakiyeyi düşürür)
    decimal Balance,          // hareketten sonraki bakiye
    Guid? OrderId,            // alış belgesi
    int? OrderNo,
    PaymentType? Method,      // tahsilat yöntemi
    string? UserName);        // kaydeden kullanıcı
