/*
 * Immutable records carrying license package rights (device counts and feature flags) and
 * per-right usage figures; trailing parameters have defaults and may be omitted.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Licensing;

public sealed record PackageRightsDto(
    int Desktops,
    int KitchenDisplays,
    int WaiterTerminals,
    bool RecipeCost,
    int OwnerApps = 0,
    int Printers = 0,
    int FiscalDevices = 0,
    int DeliveryChannels = 0,
    int Generation = 0);

/// <summary>
/// Used and Allowed are nullable, so either count may be absent.
/// </summary>
public sealed record LicenseRightUsageDto(
    string Kind,
    string DisplayName,
    int? Used,
    int? Allowed,
    int Carried = 0,
    string? BuyUrl = null,
    string? Notice = null);
