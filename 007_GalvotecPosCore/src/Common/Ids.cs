using System.Security.Cryptography;

namespace Galvotec.Pos.Core.Common;

/// <summary>
/// Generates offline-safe identifiers. New IDs embed a strictly increasing millisecond timestamp
/// in their last six bytes and fill the rest with cryptographic randomness.
/// </summary>
public static class Ids
{
    /// <summary>
    /// Last millisecond stamp handed out, shared by every thread. It is only read and written
    /// through Interlocked, so two callers never receive the same stamp.
    /// </summary>
    private static long _lastMs;

    /// <summary>Time-stamped identifier.</summary>
    public static Guid New()
    {
        Span<byte> bytes = stackalloc byte[16];
        // Fill every byte first; bytes 10-15 are then overwritten with the stamp, leaving 10
        // random bytes.
        RandomNumberGenerator.Fill(bytes);

        // Strictly increasing millisecond stamps keep identifier order even if the system clock
        // steps backwards after an NTP correction or sleep/wake.
        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long last;
        long stamp;
        do
        {
            last = Interlocked.Read(ref _lastMs);
            // If the clock has not advanced or has stepped back, take last + 1. A burst of calls
            // in one millisecond therefore runs ahead of wall time, e.g. three calls at ms 1000
            // get 1000, 1001 and 1002.
            stamp = ms > last ? ms : last + 1;
        } while (Interlocked.CompareExchange(ref _lastMs, stamp, last) != last);

        // Stamp is written big-endian into six bytes (48 bits), so byte-wise ordering of these
        // bytes follows the stamp. Higher bits of the long are dropped.
        bytes[10] = (byte)(stamp >> 40);
        bytes[11] = (byte)(stamp >> 32);
        bytes[12] = (byte)(stamp >> 24);
        bytes[13] = (byte)(stamp >> 16);
        bytes[14] = (byte)(stamp >> 8);
        bytes[15] = (byte)stamp;
        return new Guid(bytes);
    }
}
