/*
 * Holds a courier whose phone goes through the same digit normalization as a customer's. The
 * vehicle type must be a defined enum value. Update and SetActive both record UpdatedAt, while the
 * constructor sets only CreatedAt. Mask produces a display form of a phone that hides its middle
 * digits.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;

namespace Galvotec.Pos.Core.Delivery;

/// <summary>Kurye. Telefonu gösterimde <see cref="Mask"/> ile maskelenir.</summary>
public sealed class Courier : Entity
{
    public const int NameMaxLength = 60;

    private Courier() { Name = string.Empty; }

    public Courier(string name, string? phone, CourierVehicleType vehicleType, DateTimeOffset now)
    {
        Name = RequireText(name, "name_required", NameMaxLength);
        Phone = Customer.NormalizePhone(phone);
        VehicleType = ValidateVehicle(vehicleType);
        IsActive = true;
        CreatedAt = now;
    }

    public string Name { get; private set; }
    public string? Phone { get; private set; }
    public CourierVehicleType VehicleType { get; private set; }
    public bool IsActive { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    public void Update(string name, string? phone, CourierVehicleType vehicleType, bool isActive, DateTimeOffset now)
    {
        Name = RequireText(name, "name_required", NameMaxLength);
        // A null phone keeps the current number, while an empty or whitespace string clears it to
        // null through NormalizePhone.
        if (phone != null) Phone = Customer.NormalizePhone(phone);
        VehicleType = ValidateVehicle(vehicleType);
        IsActive = isActive;
        UpdatedAt = now;
    }

    public void SetActive(bool isActive, DateTimeOffset now)
    {
        IsActive = isActive;
        UpdatedAt = now;
    }

    /// <summary>İlk en fazla 5 ve son 2 hane görünür, arası yıldızlanır (5xxxxxxxxx → 5xxxx***45).</summary>
    public static string? Mask(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return null;
        // Numbers of four or fewer characters are starred entirely.
        if (phone.Length <= 4) return new string('*', phone.Length);
        // For the 12-digit "905321234567", keepStart is 5 and the middle is 5 stars, giving
        // "90532*****67". Lengths 5 to 7 produce no stars, so every digit stays visible.
        var keepStart = Math.Min(5, phone.Length - 2);
        var middle = new string('*', Math.Max(0, phone.Length - 7));
        return phone[..keepStart] + middle + phone[^2..];
    }

    private static CourierVehicleType ValidateVehicle(CourierVehicleType v)
    {
        // Rejects numeric values cast into the enum that match no named member.
        if (!Enum.IsDefined(v)) throw new DomainException("validation_failed");
        return v;
    }
}
