using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Cash;

/// <summary>
/// Fiziksel bir kasaya denk gelen satış noktası; bir POS cihazına atanabilir.
/// </summary>
public sealed class CashRegister : Entity
{
    /// <summary>
    /// Parameterless constructor for materialization; it skips the name check.
    /// </summary>
    private CashRegister() { Name = string.Empty; }

    public CashRegister(string name, Guid? deviceId, int sortOrder)
    {
        // Register names are limited to 40 characters, both here and in Update.
        Name = RequireText(name, ErrorCodes.NameRequired, 40);
        DeviceId = deviceId;
        SortOrder = sortOrder;
        IsActive = true;
    }

    public string Name { get; private set; }

    /// <summary>Bu kasayı kullanan POS cihazı (AppDevices) — atanmamışsa null.</summary>
    public Guid? DeviceId { get; private set; }

    public bool IsActive { get; private set; }

    public int SortOrder { get; private set; }

    public void Update(string name, Guid? deviceId, bool isActive, int sortOrder)
    {
        Name = RequireText(name, ErrorCodes.NameRequired, 40);
        // Passing null unassigns the device; the value is always replaced, never merged.
        DeviceId = deviceId;
        IsActive = isActive;
        SortOrder = sortOrder;
    }
}
