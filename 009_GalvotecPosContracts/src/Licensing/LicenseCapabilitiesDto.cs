namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Privilegije (mogućnosti) aktivne licence (§9) — pune naplativista/blagajna posla (prodaja,
/// zatvaranje dana), fiskalni sigurnosni mehanizmi (fiskalni uređaj, napredni izvještaji) i
/// lokalno upravljanje šifrarnicima koriste ove zastave; licenca je povlastice, ne stanja
/// (ključ/verzija/firma/modul su samo informativne vrijednosti).
/// </summary>
public sealed record LicenseCapabilitiesDto(
    bool CanSell,
    bool CanCloseDay,
    bool CanOpenNewDay,
    bool CanUseFiscalDevice,
    bool CanManage,
    bool CanAdvancedReport,
    bool CanSettleOpenOrders = true,
    bool CanViewData = true,
    bool CanCloseOut = false);
