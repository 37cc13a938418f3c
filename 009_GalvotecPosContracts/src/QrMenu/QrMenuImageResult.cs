/*
 * Immutable record describing an image: identifier, URL, content type, pixel width and height, and
 * size in bytes.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuImageResult(
    string Id, string Url, string ContentType, int Width, int Height, long SizeBytes);
