/*
 * Cloud side of PIN recovery: it starts a request, then verifies a code or polls status by request
 * id, and each call passes a server nonce.
 */
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Server.Security;

public interface IPinRecoveryCloud
{
    bool IsAvailable { get; }

    Task<PinRecoveryStartResponse> StartAsync(string serverNonce, CancellationToken ct);
    Task<CloudGrantResult> VerifyAsync(Guid requestId, string code, string serverNonce, CancellationToken ct);
    Task<CloudGrantResult> StatusAsync(Guid requestId, string serverNonce, CancellationToken ct);
}
