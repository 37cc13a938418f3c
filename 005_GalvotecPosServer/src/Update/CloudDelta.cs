/*
 * Immutable record of a delta file: base version, name, size, SHA-256 and download path.
 */
namespace Galvotec.Pos.Server.Update;
public sealed record CloudDelta(string BaseVersion, string FileName, long Size, string Sha256, string DownloadPath);
