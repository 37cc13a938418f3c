using System.Text.Json;

namespace Galvotec.Pos.Contracts;

/// <summary>
/// The JSON settings that server and clients share on the wire: web defaults (camelCase names,
/// case-insensitive reading, numbers also read from strings).
/// </summary>
public static class PosJson
{
    /// <summary>Content type of an error body (RFC 7807 problem details).</summary>
    public const string ProblemContentType = "application/problem+json";

    /// <summary>Namespace prefix of the request and response types (the envelopes) on the wire.</summary>
    public const string EnvelopeTypeNamespacePrefix = "Galvotec.Pos.Contracts";

    public static JsonSerializerOptions Options { get; } = Create();

    /// <summary>Applies the shared settings to options that a host created.</summary>
    public static void Configure(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.PropertyNameCaseInsensitive = true;
        options.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString;
    }

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Configure(options);
        return options;
    }
}
