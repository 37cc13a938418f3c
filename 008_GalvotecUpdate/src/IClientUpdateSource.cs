namespace Galvotec.Update;

/// <summary>İstemci paketlerinin kaynağı (yerel sunucu) ve kurulum sonucunun bildirildiği yer.</summary>
public interface IClientUpdateSource
{
    /// <summary>Downloads the offered package into the staged folder; null when nothing is offered.</summary>
    Task<StagedCandidate?> FetchAsync(string component, string? installedVersion, CancellationToken ct);

    Task ReportAsync(ApplyResult result, CancellationToken ct);
}
