namespace Galvotec.Pos.Fiscal.Vendors;

/// Ortak GMP bağlantı durumu — Pavo, Beko, Ingenico aynı enum'u kullanır.
public enum GmpLinkState
{
    /// <summary>
    /// Shared by several GMP vendors, so a new member changes the state handling for all of them.
    /// </summary>
    Disconnected,
    TransportOpen,
    Pairing,
    Paired,
    SessionOpen,
    Busy,
    Faulted
}
