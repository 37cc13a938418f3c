using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Licensing.Client;

/// <summary>
/// Result from the cloud client.
/// <see cref="IsNetworkError"/> classifies "Can't get to the network" vs "Not paying".
/// </summary>
public sealed record CloudResult<T>(bool Success, T? Value, string? ErrorCode, string? ErrorMessage, DateTime? ServerTime)
{
    /// <summary>
    /// Only the NetworkError code counts, so server refusals and rate limits are never mistaken for
    /// lost connectivity.
    /// </summary>
    public bool IsNetworkError => ErrorCode == ErrorCodes.Network;
    public static CloudResult<T> Ok(T value) => new(true, value, null, null, null);
    /// <summary>
    /// ServerTime is only set on failures, taken from the server's error body.
    /// </summary>
    public static CloudResult<T> Fail(string code, string message, DateTime? serverTime = null) => new(false, default, code, message, serverTime);
}
