using System.Text.Json.Serialization;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>One picture of the stock product picture library, as listed in its index file.</summary>
public sealed class LibraryImage
{
    [JsonPropertyName("ad")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("kategori")]
    public string Category { get; init; } = string.Empty;

    /// <summary>Picture file, relative to the library folder.</summary>
    [JsonPropertyName("dosya")]
    public string File { get; init; } = string.Empty;

    /// <summary>Other names the picture matches.</summary>
    [JsonPropertyName("anahtarlar")]
    public string[] Keys { get; init; } = [];

    /// <summary>Name and keys folded for matching; filled when the library loads.</summary>
    [JsonIgnore]
    public string[] Folded { get; set; } = [];
}
