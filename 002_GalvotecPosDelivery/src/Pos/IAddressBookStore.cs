namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Telefon numarasına göre kayıtlı adres defteri deposu.</summary>
public interface IAddressBookStore
{
    /// <summary>Verilen telefon numarası için kayıt.</summary>
    Task<CustomerContact?> FindByPhoneAsync(string e164Phone, CancellationToken ct = default);
    /// <summary>Kaydı saklar.</summary>
    Task SaveAsync(CustomerContact contact, CancellationToken ct = default);
    /// <summary>Metne göre arama.</summary>
    Task<IReadOnlyList<CustomerContact>> SearchAsync(string text, int max = 20, CancellationToken ct = default);
}
