using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// Canonical JSON for signing (licensing.md §4.1, implementation-plan.md §4.1): UTF-8, members sorted by
/// name ordinally at every depth, no whitespace, null members omitted, dates as UTC truncated to whole
/// seconds (<c>"yyyy-MM-dd'T'HH:mm:ss'Z'"</c>). Verify by canonicalize-and-compare against the received bytes.
/// </summary>
public static partial class CanonicalJson
{
    private static readonly JsonSerializerOptions s_options = Build();

    public static JsonSerializerOptions Options => s_options;

    private static JsonSerializerOptions Build()
    {
        // Web defaults give camelCase names where no attribute is set. Null members are omitted
        // here and again in Canonicalize.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters = { new UtcSecondsDateTimeConverter() },
        };
        // Frozen so the shared options cannot change after first use; any change would alter the
        // canonical bytes and break existing signatures.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>POCO → canonical UTF-8 bytes (keys attribute-driven, sorted ordinally, no whitespace).</summary>
    public static byte[] Serialize<T>(T value) =>
        Canonicalize(JsonSerializer.SerializeToNode(value, Options));

    /// <summary>Canonical UTF-8 bytes → POCO (used after signature verification on the trusted bytes).</summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8) =>
        JsonSerializer.Deserialize<T>(utf8, Options)
        ?? throw new JsonException(ht.jo.Gk());

    /// <summary>True iff the bytes are exactly the canonical serialization (re-serialize and compare).</summary>
    public static bool IsCanonical(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // Canonical form is checked by round-trip: parse, rewrite canonically, then require
            // byte-for-byte equality with the input. Any parse failure gives false.
            var reparsed = Canonicalize(JsonNode.Parse(utf8));
            return reparsed.AsSpan().SequenceEqual(utf8);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Writes any parsed (or built) node tree out canonically: object members sorted ordinally,
    /// null members omitted, no whitespace.</summary>
    public static byte[] Canonicalize(JsonNode? node)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        Write(node, writer);
        writer.Flush();
        return stream.ToArray();
    }

    private static void Write(JsonNode? node, Utf8JsonWriter writer)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                return;
            case JsonObject obj:
                writer.WriteStartObject();
                // Ordinal ordering keeps the key order the same on every culture.
                // Culture-sensitive ordering could reorder keys and break signatures.
                foreach (var (key, value) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    // A JSON null member is skipped. Input holding an explicit null therefore
                    // never counts as canonical.
                    if (value is null)
                        continue; // null members are omitted
                    writer.WritePropertyName(key);
                    Write(value, writer);
                }
                writer.WriteEndObject();
                return;
            case JsonArray arr:
                writer.WriteStartArray();
                foreach (var item in arr)
                    Write(item, writer);
                writer.WriteEndArray();
                return;
            // Scalars are written as their stored token. Number spelling such as 1.0 against 1 is
            // kept as given, not normalised.
            default:
                // JsonValue (string/number/bool): emit its stored JSON token.
                node.WriteTo(writer);
                return;
        }
    }

    /// <summary>Converts any DateTime (Kind anything) to the canonical UTC, second-truncated instant.</summary>
    public static DateTime ToUtcSeconds(DateTime value)
    {
        // Unspecified kinds are taken as UTC, never as local time, so the result does not depend
        // on the machine's time zone.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc), // Unspecified → treat as UTC (inputs are UTC-by-rule)
        };
        // Drops sub-second ticks, for example 12:00:00.987 becomes 12:00:00, so serialized dates
        // round-trip exactly.
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>Renders/parses the canonical UTC-seconds format: <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>.</summary>
    public sealed class UtcSecondsDateTimeConverter : JsonConverter<DateTime>
    {
        private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Reading accepts any invariant-culture date and adjusts it to UTC, without checking the
        /// strict canonical format. The canonical check on payload bytes enforces the format
        /// instead.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateTime.Parse(reader.GetString() ?? throw new JsonException(ht.jo.he()),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(ToUtcSeconds(value).ToString(Format, CultureInfo.InvariantCulture));
    }
}
