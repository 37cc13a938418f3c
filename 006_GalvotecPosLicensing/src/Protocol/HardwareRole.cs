namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>Aktivasyon isteğindeki donanım rolü değerleri.</summary>
public static class HardwareRole
{
    /// <summary>POS kasası.</summary>
    public const string Kasa = "kasa";
}
