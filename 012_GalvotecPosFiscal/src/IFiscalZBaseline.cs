using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Opsiyonel: POS host, bildiği son Z birikimini (<see cref="FiscalZBaseline"/>)
/// bu interface ile adapter'a geçirir.
/// </summary>
public interface IFiscalZBaseline
{
    /// <summary>
    /// Lets the POS host pass the last Z accumulation it knows of, so the adapter gets a baseline
    /// it could not read for itself.
    /// </summary>
    void SetLastKnownZ(FiscalZBaseline baseline);
}
