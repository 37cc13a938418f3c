using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Token;

/// <summary>
/// POS fişi ile Token sepeti arasındaki çeviri: tutarlar kuruş, miktarlar binde bir birimle
/// tamsayı gider; sepet sonucu <see cref="FiscalResult"/>'a çevrilir.
/// </summary>
public static class TokenBasketMapper
{
    /// <summary>
    /// Sayılar metin olarak da gelebilir (ör. "status": "0"); boş alanlar yazılmaz.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static long ToKurus(decimal amount) => (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

    /// <summary>HTTP 401/403: belirteç yenilenmeli.</summary>
    public static bool IsAuthError(int status) => status is 401 or 403;

    /// <summary>
    /// Her departman eşlemesi cihazdaki aynı numaralı bölümün KDV oranıyla örtüşmeli; cihaz bölüm
    /// bildirmezse denetim yapılmaz.
    /// </summary>
    public static void ValidateSections(TokenFiscalInfo info, IReadOnlyList<DepartmentMapping> mappings)
    {
        if (info.Sections is not { Count: > 0 } sections) return;
        foreach (var m in mappings)
        {
            var section = sections.FirstOrDefault(s => s.SectionNo == m.DepartmentNo);
            if (section is null || section.TaxPercent != m.VatRate)
                throw new FiscalException(FiscalErrorCode.VatRateNotMapped,
                    $"Token cihazında {m.DepartmentNo} numaralı bölüm %{m.VatRate} KDV ile tanımlı değil; departman eşlemesini cihazla aynı yapın.");
        }
    }

    public static TokenItem MapLine(FiscalLine line, int departmentNo)
    {
        var gross = FiscalMath.LineGross(line);
        var discount = FiscalMath.AdjustmentAmount(gross, line.Discount);
        return new TokenItem
        {
            Name = line.Name,
            Price = ToKurus(line.UnitPrice),
            SectionNo = departmentNo,
            TaxPercent = (int)line.VatRate,
            Quantity = (long)Math.Round(line.Quantity * 1000m, MidpointRounding.AwayFromZero),
            Unit = line.Unit,
            Barcode = line.Barcode,
            Adjust = discount > 0m
                ? new TokenAdjust { Description = line.Discount?.Label ?? "İndirim", DiscountOrSurcharge = 0, Type = 0, Value = ToKurus(discount) }
                : null,
        };
    }

    /// <summary>
    /// Ödemeler toplamı aşarsa fark (para üstü) nakitten düşülür, böylece sepete giden ödemeler
    /// toplamla örtüşür.
    /// </summary>
    public static IReadOnlyList<TokenPaymentItem> MapPayments(IReadOnlyList<FiscalPayment> payments, decimal total,
        Func<FiscalPayment, (int Type, int? OperatorId)> resolve)
    {
        var change = Math.Max(0m, payments.Sum(p => p.Amount) - total);
        var items = new List<TokenPaymentItem>();
        foreach (var p in payments)
        {
            var amount = p.Amount;
            if (p.Type == FiscalPaymentType.Cash && change > 0m)
            {
                var taken = Math.Min(change, amount);
                amount -= taken;
                change -= taken;
            }
            if (amount <= 0m) continue;
            var (type, operatorId) = resolve(p);
            items.Add(new TokenPaymentItem { Amount = ToKurus(amount), Type = type, OperatorId = operatorId, Description = p.Label });
        }
        return items;
    }

    public static TokenCustomerInfo? MapCustomer(FiscalCustomer? customer) => customer is null
        ? null
        : new TokenCustomerInfo
        {
            TaxId = customer.TaxId,
            Name = customer.Name,
            TaxScheme = customer.TaxOffice,
            Email = customer.Email,
            Street = customer.Address,
        };

    /// <summary>
    /// Başarılı sonuçta fiş/Z numarası ve her kart ödemesi (ödeme listesindeki sırasıyla) döner;
    /// aksi hâlde satış tamamlanmamış sayılır.
    /// </summary>
    public static FiscalResult ToResult(TokenSaleResult sale, DateTimeOffset now, IReadOnlyList<int> cardIndices,
        IReadOnlyList<FiscalPayment> payments)
    {
        if (sale.Status != 0)
            return FiscalResult.Fail(FiscalErrorCode.CardCancelled,
                $"Token ÖKC satışı tamamlamadı ({sale.Message ?? "durum " + sale.Status}).", now) with { SaleKey = sale.BasketId };

        var cards = cardIndices
            .Where(i => i >= 0 && i < payments.Count)
            .Select(i => new CardPaymentResult(i, payments[i].Amount, new CardAuthorization
            {
                Approved = true,
                AuthCode = sale.AuthCode,
                Installments = payments[i].Installments,
            }))
            .ToList();
        return FiscalResult.Ok(now) with
        {
            ReceiptNo = sale.ReceiptNo,
            ZNo = sale.ZNo,
            DocumentNo = sale.DocumentNo,
            SaleKey = sale.BasketId,
            Card = cards.LastOrDefault()?.Authorization,
            CardPayments = cards,
        };
    }
}
