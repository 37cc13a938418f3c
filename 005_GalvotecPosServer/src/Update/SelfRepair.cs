namespace Galvotec.Update;

/// <summary>
/// The permission repair handshake between the server and the updater: the server leaves a
/// <see cref="RepairRequest"/> in the updater's state folder (or its own health folder) and later
/// collects the <see cref="RepairResult"/> the updater writes beside its state.
/// </summary>
public static class SelfRepair
{
    public const string ResultFileName = "repair-result.json";

    public static string ResultFile(UpdatePaths paths) => Path.Combine(paths.StateRoot, ResultFileName);
}

public sealed class RepairRequest
{
    public DateTimeOffset RequestedAt { get; set; }
    public string? Reason { get; set; }
}

public sealed class RepairResult
{
    /// <summary>0 when the repair finished cleanly.</summary>
    public int ExitCode { get; set; }
}
