/*
 * Keeps a customer with a digits-only phone, the customer's owned address list and a running
 * account balance for sales on credit. ChargeAccount raises the balance only when the customer is
 * active, the account is enabled and the credit limit allows it. ReverseCharge and
 * ReceiveAccountPayment lower the balance with only a positive-amount check. Every amount is
 * rounded with MoneyMath.Round before it changes the balance. CustomerAddress can be built only
 * inside this assembly, for example through AddAddress. CustomerAccountPayment records a
 * collection, requires TakePayment permission and stores the caller-supplied balance after the
 * payment.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Customers;

/// <summary>Telefonla aranan müşteri. Telefon normalize edilir (sadece rakam).</summary>
public sealed class Customer : Entity
{
    /// <summary>
    /// Changed only by AddAddress and RemoveAddress; Addresses exposes it read-only.
    /// </summary>
    private readonly List<CustomerAddress> _addresses = [];

    private Customer() { Name = string.Empty; }

    public Customer(string name, string? phone, DateTimeOffset now)
    {
        // The name is trimmed and must be 1–100 characters, otherwise name_required or
        // text_too_long is thrown.
        Name = RequireText(name, "name_required", 100);
        Phone = NormalizePhone(phone);
        CreatedAt = now;
        IsActive = true;
    }

    public string Name { get; private set; }
    public string? Phone { get; private set; }
    /// <summary>
    /// Telefonun arama hash'i — uygulama katmanı set eder.
    /// </summary>
    public string? PhoneLookupHash { get; private set; }
    public string? Email { get; private set; }
    public string? Note { get; private set; }
    public bool IsAccountEnabled { get; private set; }
    /// <summary>
    /// ChargeAccount raises this balance and the two payment methods lower it, and nothing stops it
    /// from going below zero.
    /// </summary>
    public decimal AccountBalance { get; private set; }
    /// <summary>Açık hesap limiti. null = limitsiz.</summary>
    public decimal? CreditLimit { get; private set; }
    public bool IsActive { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public IReadOnlyList<CustomerAddress> Addresses => _addresses;

    public void Update(string name, string? phone, string? email, string? note,
                       bool isAccountEnabled, decimal? creditLimit, bool isActive)
    {
        // Name, phone, email and note are assigned before the credit-limit check, so if that check
        // throws, these fields are already changed.
        Name = RequireText(name, "name_required", 100);
        Phone = NormalizePhone(phone);
        Email = OptionalText(email, 150);
        Note = OptionalText(note);
        // Negatif limit anlamsız.
        if (creditLimit is < 0m) throw new DomainException("amount_invalid");
        IsAccountEnabled = isAccountEnabled;
        // A null limit means no limit. A negative value is rejected just above, and a null value
        // passes that check because the pattern does not match null.
        CreditLimit = creditLimit is null ? null : MoneyMath.Round(creditLimit.Value);
        IsActive = isActive;
    }

    public void SetPhoneLookupHash(string? hash) => PhoneLookupHash = hash;

    public CustomerAddress AddAddress(string title, string addressLine, string? district, string? city, string? directions)
    {
        // Passes the customer's Id as the owner key; the address gets its own Guid from Entity.
        var address = new CustomerAddress(Id, title, addressLine, district, city, directions);
        _addresses.Add(address);
        return address;
    }

    public void RemoveAddress(Guid addressId)
    {
        // An unknown id throws NotFoundException with entity name "Adres".
        var address = _addresses.FirstOrDefault(a => a.Id == addressId)
            ?? throw new NotFoundException("Adres", addressId);
        _addresses.Remove(address);
    }

    /// <summary>Hesaba borç yaz (veresiye satış). Limit kontrolü burada.</summary>
    public void ChargeAccount(decimal amount)
    {
        // Checks run in this order: amount, then active and enabled, then limit. Example: balance
        // 900 and limit 1000; a charge of 100 reaches exactly 1000 and passes, while a charge of
        // 150 reaches 1050 and throws customer_credit_limit with the limit formatted in TRY.
        if (amount <= 0m) throw new DomainException("amount_invalid");
        if (!IsActive || !IsAccountEnabled) throw new DomainException("customer_account_disabled");
        var newBalance = AccountBalance + MoneyMath.Round(amount);
        if (CreditLimit is not null && newBalance > CreditLimit.Value)
            throw new DomainException("customer_credit_limit", MoneyMath.Format(CreditLimit.Value, "TRY"));
        AccountBalance = newBalance;
    }

    /// <summary>
    /// İptal edilen hesap ödeme satırı için yazılan borcu geri alır. Müşterinin aktifliği
    /// ve hesap durumu kontrol edilmez.
    /// </summary>
    public void ReverseCharge(decimal amount)
    {
        if (amount <= 0m) throw new DomainException("amount_invalid");
        // Does not check whether the customer is active or the account is enabled, and the balance
        // may drop below zero.
        AccountBalance -= MoneyMath.Round(amount);
    }

    public void ReceiveAccountPayment(decimal amount)
    {
        if (amount <= 0m) throw new DomainException("amount_invalid");
        // Lowers the balance by the rounded amount without checking the current balance, so
        // overpayment leaves a negative balance.
        AccountBalance -= MoneyMath.Round(amount);
    }

    public static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        // Keeps only ASCII digits: "(0532) 123 45 67" becomes "05321234567", which has 11 digits
        // starting with 0, so it becomes "905321234567". "532 123 45 67" has 10 digits starting
        // with 5 and reaches the same result. Other lengths up to 15 digits are returned
        // unchanged.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return null;
        if (digits.Length > 15) throw new DomainException("text_too_long", 15);
        // Basit TR normalizasyonu: 0xxxxxxxxxx → 90xxxxxxxxxx, 5xxxxxxxxx → 905xxxxxxxxx.
        if (digits.Length == 11 && digits[0] == '0') digits = "9" + digits;
        else if (digits.Length == 10 && digits[0] == '5') digits = "90" + digits;
        return digits;
    }
}

/// <summary>Müşterinin adresi.</summary>
public sealed class CustomerAddress : Entity
{
    private CustomerAddress() { Title = string.Empty; AddressLine = string.Empty; }

    internal CustomerAddress(Guid customerId, string title, string addressLine, string? district, string? city, string? directions)
    {
        CustomerId = customerId;
        Title = RequireText(title, "name_required", 40);
        AddressLine = RequireText(addressLine, "validation_failed", 300);
        District = OptionalText(district, 60);
        City = OptionalText(city, 60);
        Directions = OptionalText(directions, 300);
    }

    public Guid CustomerId { get; private set; }
    /// <summary>Kısa etiket: "Ev", "İş".</summary>
    public string Title { get; private set; }
    public string AddressLine { get; private set; }
    public string? District { get; private set; }
    public string? City { get; private set; }
    public string? Directions { get; private set; }

    /// <summary>
    /// Joins the non-blank parts among line, district and city with ", " and then adds the
    /// directions in parentheses. For example, "A", null, "B" with directions "C" gives "A, B (C)".
    /// </summary>
    public string ToSingleLine() =>
        string.Join(", ", new[] { AddressLine, District, City }.Where(s => !string.IsNullOrWhiteSpace(s))) +
        (Directions is null ? string.Empty : " (" + Directions + ")");
}

/// <summary>Cari hesap tahsilatı. Nakit veya banka; hangi nakit oturumuna yazıldığı ayrıca tutulur.</summary>
public sealed class CustomerAccountPayment : Entity
{
    private CustomerAccountPayment() { UserName = string.Empty; }

    public CustomerAccountPayment(Guid customerId, decimal amount, PaymentType method, string? note, DateOnly businessDate,
                                  Guid? cashSessionId, decimal balanceAfter, OpContext ctx)
    {
        // The permission check runs before any argument validation, so a user without TakePayment
        // gets that failure even when the input is also invalid.
        ctx.Require(Permission.TakePayment);
        // The amount must be positive and the method must be Cash or CreditCard; otherwise
        // validation_failed is thrown.
        if (amount <= 0m) throw new DomainException("amount_invalid");
        // Cari hesaba tahsilatta sadece nakit veya banka kabul edilir.
        if (method is not (PaymentType.Cash or PaymentType.CreditCard))
            throw new DomainException("validation_failed");

        CustomerId = customerId;
        Amount = MoneyMath.Round(amount);
        Method = method;
        Note = OptionalText(note, 200);
        BusinessDate = businessDate;
        CashSessionId = cashSessionId;
        // The balance is supplied by the caller, not computed from the customer, and is only
        // rounded here.
        BalanceAfter = MoneyMath.Round(balanceAfter);
        CreatedAt = ctx.Now;
        UserId = ctx.UserId;
        UserName = ctx.UserName;
        // Null when the context has no approver.
        ApprovedByUserId = ctx.Approver?.UserId;
    }

    public Guid CustomerId { get; private set; }
    public decimal Amount { get; private set; }
    public PaymentType Method { get; private set; }      // Cash veya BankCard
    public string? Note { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public Guid? CashSessionId { get; private set; }      // nakitse → o oturumun hareketi
    /// <summary>İşlem sonrası cari bakiye (denetim izi).</summary>
    public decimal BalanceAfter { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
}
