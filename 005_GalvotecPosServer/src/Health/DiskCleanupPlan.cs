/*
 * Immutable record pairing a list of file paths with a total byte count.
 */
namespace Galvotec.Pos.Server.Health;

public sealed record DiskCleanupPlan(IReadOnlyList<string> Files, long Bytes);
