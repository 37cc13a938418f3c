namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Jedan dopušten POS modul sa nazivom za prikaz (§9, `docs/reconciliation/current/licensing-capabilities.md`) —
/// modul je ovdje isključivo informativan, ne uvjet za bilo koji POS zaslon ili povlasticu.
/// </summary>
public sealed record LicensedModuleDto(
    LicensedModule Module,
    string DisplayName);
