namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>What a connection probe result asks of the client.</summary>
public enum ProbeAction
{
    None,
    Invalidate,
    Recovered
}
