namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Stavka u katalogu kupljenih modula postavke Ugovora (§9.5.2): svaki licencni
/// modul proizvoda (<see cref="LicensedModule"/>) s lokaliziranim nazivom i stanjem (kupljen ili
/// ne na licenci ovog objekta) — čist prikaz modula licence, ne definira nikakav poslovni zaslon
/// POS-a niti povlasticu.
/// </summary>
public sealed record LicenseCatalogModuleDto(
    LicensedModule Module,
    string DisplayName,
    bool Enabled);
