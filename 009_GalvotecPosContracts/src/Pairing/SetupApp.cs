namespace Galvotec.Pos.Contracts.Pairing;

/// <summary>The app a setup code is for; the nonce's lowest bit carries it (1 = Kasa).</summary>
public enum SetupApp
{
    Garson = 0,
    Kasa = 1
}
