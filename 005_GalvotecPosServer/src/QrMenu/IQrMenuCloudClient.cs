/*
 * Cloud client for the QR menu: it publishes a serialized menu body, uploads images and deletes
 * them by id, and checks a slug. IsReady reports whether the client can be used.
 */
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

public interface IQrMenuCloudClient
{
    bool IsReady { get; }
    Task<QrMenuPublishResult> PublishAsync(byte[] body, CancellationToken ct);
    Task<QrMenuImageResult> UploadImageAsync(byte[] bytes, string contentType, CancellationToken ct);
    Task DeleteImageAsync(string id, CancellationToken ct);
    Task<QrMenuSlugResult> CheckSlugAsync(string slug, CancellationToken ct);
}
