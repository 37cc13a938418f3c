using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Hesap ekstresinin bir satırı — yazım ("dd.MM.yyyy
/// HH:mm" + tr-TR Para Birimi) ve kind'ın çevirisi VM'de: View sadece bağlar.</summary>
public sealed record StatementRow(CustomerAccountEntryDto Dto)
{
    /// <summary>
    /// Shown in the machine's local zone, in the same format as the backup list.
    /// </summary>
    public string When => Dto.At.ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm", Money.Turkish);

    public string KindText
    {
        get
        {
            var key = "CustomerAccountEntryKind_" + Dto.Kind;
            // A missing resource key falls back to the enum name, so a new kind still shows text
            // instead of null.
            return Strings.ResourceManager.GetString(key, Strings.Culture) ?? Dto.Kind.ToString();
        }
    }

    /// <summary>Adisyonlu satırlarda açıklamanın başına adisyon no eklenir
    /// ("#12 · ..."); diğer satırlarda aynen açıklama.</summary>
    public string Description
        => Dto.OrderNo is { } no ? $"#{no} · {Dto.Description}" : Dto.Description;

    /// <summary>Detay satırı: Tür + (varsa) " · " + Ödeme tipi.</summary>
    public string SubText
        => Method.Length == 0 ? KindText : $"{KindText} · {Method}";

    /// <summary>
    /// Zero debit or credit shows blank so a row shows only one side; Balance below is formatted
    /// even when zero.
    /// </summary>
    public string Debit => Dto.Debit != 0 ? Money.Format(Dto.Debit) : "";
    public string Credit => Dto.Credit != 0 ? Money.Format(Dto.Credit) : "";
    public string Balance => Money.Format(Dto.Balance);

    /// <summary>Tahsilat satırının ödeme tipi (PaymentType çevirisi); diğer
    /// satırlarda boş.</summary>
    public string Method
    {
        get
        {
            // A method is shown only on Collection entries; any other kind yields "", so SubText
            // drops the " · " separator.
            if (Dto.Method is not { } method
                || Dto.Kind != CustomerAccountEntryKind.Payment)
                return "";
            return Strings.ResourceManager.GetString("PayType_" + method, Strings.Culture)
                ?? method.ToString();
        }
    }
}
