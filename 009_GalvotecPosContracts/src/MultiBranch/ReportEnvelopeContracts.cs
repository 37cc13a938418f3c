using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.MultiBranch;

/// <summary>
/// Bir şubenin, merkeze rapor olarak gönderdiği belge. Bu zarf
/// "biçim + şube + payload + MAC"ı taşır.
/// </summary>
public sealed record BranchReportEnvelope
{
    /// <summary>Biçim tanımlayıcısı.</summary>
    public const string FormatV1 = "GALVOTEC-BRANCH-REPORT-1";

    /// <summary>
    /// Wire names are fixed explicitly so renaming these properties never changes the JSON the
    /// receiver parses.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = FormatV1;

    /// <summary>
    /// Sent beside the payload rather than inside it, letting the receiver identify the branch
    /// before decoding or checking the MAC.
    /// </summary>
    [JsonPropertyName("branchCode")]
    public string BranchCode { get; init; } = string.Empty;

    /// <summary>Base64(UTF8(JSON(payload))).</summary>
    [JsonPropertyName("payload")]
    public string Payload { get; init; } = string.Empty;

    /// <summary>Base64( HMAC-SHA256 ) — 32 ham byte, base64 olarak.</summary>
    [JsonPropertyName("mac")]
    public string Mac { get; init; } = string.Empty;
}

/// <summary>Şube raporu dışa aktarma istemi.</summary>
public sealed record ExportBranchReportRequest
{
    /// <summary>Dökümlenecek iş günü ("yyyy-MM-dd").</summary>
    public DateOnly? BusinessDate { get; init; }
}
