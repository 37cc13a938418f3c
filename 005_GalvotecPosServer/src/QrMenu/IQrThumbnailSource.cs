/*
 * Looks up a product's thumbnail bytes and content type, or null when absent.
 */
namespace Galvotec.Pos.Server.QrMenu;

public interface IQrThumbnailSource
{
    (byte[] Data, string ContentType)? Get(Guid productId);
}
