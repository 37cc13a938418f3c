namespace Galvotec.Pos.Contracts.Connections;

/// <summary>State of one connection card.</summary>
public enum ConnectionState
{
    NotConfigured = 0,
    Connected = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
    Disabled = 5,
    Locked = 6
}

/// <summary>
/// How the cashier app reaches the fiscal device; the numbers follow the fiscal library's
/// connection kind (Serial 0, UsbCom 1, Tcp 2, Cloud 3).
/// </summary>
public enum FiscalLink
{
    Serial = 0,
    UsbCom = 1,
    Tcp = 2,
    Cloud = 3
}

/// <summary>Whether sales go through a fiscal device.</summary>
public enum FiscalMode
{
    Device = 1,
    NoDevice = 2,
    Training = 3
}
