using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Nullable enum converter that writes camelCase names and reads names (case-insensitive) or
/// numbers; anything undefined or unexpected reads as null.
/// </summary>
public sealed class CamelCaseNullableEnumConverter<T> : JsonConverter<T?> where T : struct, Enum
{
    /// <summary>
    /// Unknown names, undefined numbers and other token kinds all read as null rather than
    /// throwing.
    /// </summary>
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var text = reader.GetString();
                // A numeric string is not a name — it must not slip through Enum.TryParse.
                if (!Enum.TryParse<T>(text, true, out var named) || !Enum.IsDefined(named) || int.TryParse(text, out _))
                    return null;
                return named;
            // Numbers outside Int32 fall through to Skip and read as null.
            case JsonTokenType.Number when reader.TryGetInt32(out var number):
                var numbered = (T)Enum.ToObject(typeof(T), number);
                return Enum.IsDefined(numbered) ? numbered : null;
        }
        // Skip consumes a whole object or array, leaving the reader positioned right for the next
        // property.
        reader.Skip();
        return null;
    }

    public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
    {
        if (value is not { } actual)
        {
            writer.WriteNullValue();
            return;
        }
        // Example: a member named DarkBlue is written as "darkBlue".
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(actual.ToString()));
    }
}
