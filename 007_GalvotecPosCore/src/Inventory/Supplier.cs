/*
 * Supplier master record. The public constructor goes through Update, so a new supplier is active
 * and gets the same text checks as an edit.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory;

public sealed class Supplier : Entity
{
    private Supplier() { Name = string.Empty; }

    public Supplier(string name, string? taxNumber = null, string? phone = null, string? note = null)
        => Update(name, taxNumber, phone, note, isActive: true);

    public string Name { get; private set; } = string.Empty;
    public string? TaxNumber { get; private set; }
    public string? Phone { get; private set; }
    public string? Note { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, string? taxNumber, string? phone, string? note, bool isActive)
    {
        // The name is required and limited to 120 characters. Tax number, phone and note are
        // optional, limited to 11, 30 and 300 characters.
        Name = RequireText(name, "name_required", 120);
        TaxNumber = OptionalText(taxNumber, 11);
        Phone = OptionalText(phone, 30);
        Note = OptionalText(note, 300);
        IsActive = isActive;
    }
}
