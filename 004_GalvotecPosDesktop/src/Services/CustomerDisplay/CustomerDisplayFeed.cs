/*
 * Keeps the customer display's current state and pushes each change to handlers of Changed. The
 * sales screen calls ShowOrder while a ticket is built, then ShowPayment and ShowThanks. Each of
 * these goes through Publish. ShowPayment and ShowThanks copy Current with a with-expression, so
 * the last order's lines, totals and heading stay on screen. Text shown to the customer passes
 * through Mask, and ShortName drops names holding digits or '@'.
 */
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

public interface ICustomerDisplayFeed
{
    /// <summary>
    /// Last published state; starts as the shared idle state.
    /// </summary>
    CustomerDisplayState Current { get; }

    event Action<CustomerDisplayState>? Changed;

    void ShowOrder(IEnumerable<CustomerDisplayLine> lines, decimal total, decimal savings, CustomerDisplayTotals? totals = null, string? heading = null);

    void ShowPayment(decimal due, PaymentType type, decimal given, decimal change, decimal total);

    void ShowThanks();

    void LeaveSales();

    void Idle();

    ///<summary>Gösterilecek bir ekran var mı? False ise POS ekranı hiçbir yerde görünmüyordur.</summary>
    bool HasViewers => true;
}

public sealed partial class CustomerDisplayFeed : ICustomerDisplayFeed
{
    public CustomerDisplayState Current { get; private set; } = CustomerDisplayState.IdleState;

    public event Action<CustomerDisplayState>? Changed;

    internal int SubscriberCount => Changed?.GetInvocationList().Length ?? 0;

    /// <summary>
    /// True only while at least one handler is attached, unlike the interface default, which always
    /// reports true.
    /// </summary>
    public bool HasViewers => Changed != null;

    /// <summary>
    /// Matches an optional plus, a digit, six or more digits, spaces or hyphens, and a closing
    /// digit, so at least eight characters; "555 123 45 67" becomes "****".
    /// </summary>
    [GeneratedRegex(@"\+?\d[\d\s\-]{6,}\d")]
    private static partial Regex PhoneRegex();

    public static string? Mask(string? text)
        => text == null ? null : PhoneRegex().Replace(text, "****");

    private void Publish(CustomerDisplayState state)
    {
        // Current is set before the event fires, so handlers that read Current see the new state.
        Current = state;
        Changed?.Invoke(state);
    }

    public void ShowOrder(IEnumerable<CustomerDisplayLine> lines, decimal total, decimal savings, CustomerDisplayTotals? totals = null, string? heading = null)
    {
        // Mask returns null only for null input, so the null-forgiving operators hold while line
        // names and details are non-null.
        var list = lines.Select(l => l with { Name = Mask(l.Name)!, Detail = Mask(l.Detail)! }).ToList();
        // An empty order with a zero total returns to the idle screen rather than showing an empty
        // receipt.
        if (list.Count == 0 && total == 0)
        {
            Idle();
            return;
        }

        // Due starts equal to the total, negative savings show as zero, and the payment fields are
        // cleared.
        Publish(new(CustomerDisplayMode.Order, list, total, Math.Max(0, savings), total, null, 0, 0, totals, Mask(heading)));
    }

    ///<summary>Siparişin türü, masa adı ve müşterinin kısa adıyla toplamı etiketleyen başlık metni.</summary>
    public static string? Heading(OrderType type, string? tableName, string? customerName)
    {
        var root = Galvotec.Pos.Desktop.Resources.Strings.CustomerDisplay_TypeDineIn;
        // For dine-in and unlisted types, a table name that already starts with the dine-in word
        // is used alone, compared case-insensitively in Turkish culture; otherwise the word and
        // the name are joined with a middle dot.
        var kind = type switch
        {
            OrderType.TakeAway => Galvotec.Pos.Desktop.Resources.Strings.CustomerDisplay_TypeTakeAway,
            OrderType.Delivery or OrderType.Channel => Galvotec.Pos.Desktop.Resources.Strings.CustomerDisplay_TypeDelivery,
            _ => string.IsNullOrWhiteSpace(tableName) ? root
                : tableName.TrimStart().StartsWith(root, true, Galvotec.Pos.Desktop.Domain.Money.Turkish)
                    ? tableName.Trim() : $"{root} · {tableName.Trim()}",
        };
        var person = ShortName(customerName);
        return person is null ? kind : $"{kind} · {person}";
    }

    ///<summary>Müşteri adını ad ve soyadın baş harfiyle kısaltır. Rakam ya da '@' içeriyorsa gösterilmez,
    ///tek sözcükse olduğu gibi kalır.</summary>
    public static string? ShortName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsDigit) || name.Contains('@'))
            return null;

        // A null separator array splits on whitespace, and words that don't start with a letter,
        // such as "(VIP)", are dropped; "Ayşe Nur Kaya" gives "Ayşe K.".
        var words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).ToList();
        if (words.Count == 0)
            return null;
        return words.Count == 1 ? words[0] : $"{words[0]} {char.ToUpper(words[^1][0], Galvotec.Pos.Desktop.Domain.Money.Turkish)}.";
    }

    /// <summary>
    /// Non-cash payments zero Given and Change, and negative change shows as zero.
    /// </summary>
    public void ShowPayment(decimal due, PaymentType type, decimal given, decimal change, decimal total)
        => Publish(Current with
        {
            Mode = CustomerDisplayMode.Payment,
            Due = due,
            PaymentType = type,
            Total = total,
            Given = type == PaymentType.Cash ? given : 0,
            Change = type == PaymentType.Cash ? Math.Max(0, change) : 0,
        });

    public void ShowThanks()
        => Publish(Current with { Mode = CustomerDisplayMode.Thanks });

    public void LeaveSales()
    {
        // The thank-you screen is not cleared here; it stays until another state is published.
        if (Current.Mode != CustomerDisplayMode.Thanks)
            Idle();
    }

    public void Idle()
        => Publish(CustomerDisplayState.IdleState);
}
