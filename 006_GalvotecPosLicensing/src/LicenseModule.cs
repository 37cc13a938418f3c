/*
 * Thirteen licensable modules numbered 1 to 13. JSON uses member names, so renaming a member
 * changes the serialized form, while keeping the numbers preserves stored numeric values.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseModule>))]
public enum LicenseModule
{
    Tables = 1,
    Delivery = 2,
    Loyalty = 3,
    Inventory = 4,
    KitchenDisplay = 5,
    WaiterTerminal = 6,
    AdvancedReports = 7,
    MultiLocation = 8,
    FiscalDevice = 9,
    CloudBackup = 10,
    OwnerApp = 11,
    Promotions = 12,
    QrMenu = 13,
}
