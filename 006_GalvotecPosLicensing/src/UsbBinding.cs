/*
 * Holds a USB key binding whose policy defaults to Warn and whose three string fields default to
 * empty.
 */
namespace Galvotec.Pos.Licensing;

/// <summary>USB dongle bağlaması.</summary>
public sealed record UsbBinding
{
    public UsbKeyPolicy Policy { get; init; } = UsbKeyPolicy.Warn;

    public string SerialHash { get; init; } = "";

    public string Vid { get; init; } = "";

    public string Pid { get; init; } = "";

    public string? DonglePublicKey { get; init; }
}
