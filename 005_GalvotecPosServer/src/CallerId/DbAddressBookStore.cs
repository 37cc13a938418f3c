using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Pos;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Arayan numara için adres defteri: aktif müşteri kartlarını telefonla bulur. DbContext
/// kapsamlı (scoped) olduğundan her sorguda yeni bir scope açılır. Telefon, şifreli alanın
/// arama hash'i (LookupHash) ile eşleştirilir; birden çok eşleşmede en yeni kart seçilir.
/// </summary>
public sealed class DbAddressBookStore : IAddressBookStore
{
    private IServiceScopeFactory _scopes;

    public DbAddressBookStore(IServiceScopeFactory scopes)
    {
        this._scopes = scopes;
    }

    public async Task<CustomerContact?> FindByPhoneAsync(string e164Phone, CancellationToken ct = default)
    {
        // Lookup goes through the hash, since the phone column is encrypted; a null hash means no
        // usable number and no match.
        var hash = FieldEncryption.LookupHash(Customer.NormalizePhone(e164Phone));
        if (hash is null)
            return null;
        // A fresh scope per call, because this store may outlive the scoped DbContext.
        using var scope = this._scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var c = await db.Customers.AsNoTracking().Include(x => x.Addresses)
                    .Where(x => x.IsActive && x.PhoneLookupHash == hash)
                    .OrderByDescending(x => x.CreatedAt).FirstOrDefaultAsync(ct);
        if (c is null)
            return null;
        return new CustomerContact
        {
            Id = c.Id.ToString(),
            Phone = e164Phone,
            Name = c.Name,
            Notes = c.Note,
            Addresses = c.Addresses.Select((a, i) => new SavedAddress
                {
                    Id = a.Id.ToString(), Label = a.Title, IsDefault = i == 0,
                    Address = new DeliveryAddress { Line1 = a.AddressLine, District = a.District, City = a.City },
                }).ToList(),
        };
    }

    /// <summary>Adres defteri salt okunurdur; kayıt desteklenmez.</summary>
    public Task SaveAsync(CustomerContact contact, CancellationToken ct = default)
        => throw new NotSupportedException("Id Çağrı adres defteri salt-okunur.");

    /// <summary>
    /// Search always returns an empty list; only exact phone lookup is served.
    /// </summary>
    public Task<IReadOnlyList<CustomerContact>> SearchAsync(string text, int max = 20, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CustomerContact>>(Array.Empty<CustomerContact>());
}
