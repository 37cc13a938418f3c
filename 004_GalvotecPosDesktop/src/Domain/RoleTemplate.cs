/*
 * Defines three built-in staff role templates as static singletons, each holding a key, a display
 * name, a permission set and two optional limits. Find resolves a stored key back to one of them.
 */
namespace Galvotec.Pos.Desktop.Domain;

using Galvotec.Pos.Contracts;

/// <summary>A staff role's permission set and discount limits.</summary>
public sealed record RoleTemplate(
    string Key,
    string Name,
    IReadOnlySet<Permission> Permissions,
    decimal? MaxDiscountPercent,
    decimal? DailyCompLimit)
{
    /// <summary>The admin pages' detail pane header.</summary>
    public const string DetailsHeader = "Ayrıntı";

    /// <summary>
    /// The permission sets garsonlar, kasalar and yöneticiler start from. Yönetici
    /// takes every permission.
    /// </summary>
    public static RoleTemplate Waiter { get; } = new(
        WaiterKey, "Garson",
        new HashSet<Permission> { Permission.OrderCreate, Permission.OrderVoid, Permission.Comp },
        MaxDiscountPercent: 0, DailyCompLimit: 0);

    /// <summary>
    /// Ten permissions and a 10 percent discount cap; its daily comp limit is null, where the
    /// waiter's is zero.
    /// </summary>
    public static RoleTemplate Cashier { get; } = new(
        CashierKey, "Kasa",
        new HashSet<Permission>
        {
            Permission.OrderCreate, Permission.OrderVoid, Permission.RefundPayment,
            Permission.OpenShift, Permission.CloseShift, Permission.TakePayment,
            Permission.Comp, Permission.ManageCampaigns, Permission.ViewReports, Permission.ManageFloor
        },
        MaxDiscountPercent: 10, DailyCompLimit: null);

    /// <summary>
    /// Built from every Permission enum value when the type initializes, so a newly added
    /// permission is included automatically.
    /// </summary>
    public static RoleTemplate Manager { get; } = new(
        ManagerKey, "Yönetici",
        Enum.GetValues<Permission>().ToHashSet(),
        MaxDiscountPercent: null, DailyCompLimit: null);

    /// <summary>
    /// These are compile-time constants, so the property initializers above can use them even
    /// though they are declared later.
    /// </summary>
    public const string WaiterKey = "waiter";
    public const string CashierKey = "cashier";
    public const string ManagerKey = "manager";

    /// <summary>
    /// Exact, case-sensitive match: a null, differently cased or unknown key returns null.
    /// </summary>
    public static RoleTemplate? Find(string? key) => key switch
    {
        WaiterKey => Waiter,
        CashierKey => Cashier,
        ManagerKey => Manager,
        _ => null,
    };
}
