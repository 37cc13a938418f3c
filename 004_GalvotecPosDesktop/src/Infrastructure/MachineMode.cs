namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Machine modes written by setup into the desktop defaults: the server machine or a terminal.</summary>
public static class MachineMode
{
    public const string Main = "main";
    public const string Terminal = "terminal";
}
