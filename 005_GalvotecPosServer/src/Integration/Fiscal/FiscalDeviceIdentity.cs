using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Идентификатор подключённого ФР, с которым связывается лицензия.
/// Вне онлайн-режима или без выбранного вендора — <c>null</c>.
/// </summary>
public static class FiscalDeviceIdentity
{
    public const string SerialNoKey = "Fiscal.SerialNo";

    /// <summary><c>(вендор, серийник)</c> или <c>null</c>, когда ФР не в онлайн-режиме
    /// или вендор не выбран.</summary>
    public static (string Vendor, string SerialNo)? Resolve(FiscalRuntime runtime, IFiscalDevice device)
    {
        if (runtime.EffectiveMode != FiscalMode.Device) return null;
        var rec = runtime.CurrentRecord();
        if (rec.Vendor == FiscalVendor.Simulator) return null;
        return (rec.Vendor.ToString(), Serial(rec, device));
    }

    /// <summary>Серийный номер ФР: сначала из настроек интеграции, затем от самого
    /// устройства. Результат обрезается до 40 символов.</summary>
    public static string? Serial(FiscalSettingsRecord rec, IFiscalDevice device)
    {
        // A vendor-specific key wins over the generic Fiscal.SerialNo; blank or whitespace-only
        // values count as absent once normalized.
        var configured =
            (rec.Vendor == FiscalVendor.Pavo
                ? Configured("Pavo.SerialNo", rec)
                : null)
            ?? Configured(SerialNoKey, rec);
        if (configured != null) return Store(configured);
        // A switchable wrapper is unwrapped so the check below sees the real adapter.
        var inner = device is SwitchableFiscalDevice switchable ? switchable.Inner : device;
        var serial =
            inner is not null && inner.Info.Vendor == rec.Vendor ? inner.Info.SerialNo
            : null;
        var normalized = FiscalDeviceSerials.Normalize(serial);
        // An empty result gives null rather than an empty serial.
        return normalized is { Length: > 0 } ? Store(normalized) : null;
    }

    /// <summary>
    /// A 50-character serial keeps its first 40.
    /// </summary>
    private static string Store(string serial) => serial.Length <= 40 ? serial : serial[..40];

    private static string? Configured(string key, FiscalSettingsRecord rec)
    {
        if (!rec.Extra.TryGetValue(key, out var raw)) return null;
        var serial = FiscalDeviceSerials.Normalize(raw);
        return serial is { Length: > 0 } ? serial : null;
    }
}
