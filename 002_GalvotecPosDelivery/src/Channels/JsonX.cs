/*
 * Provides tolerant readers over System.Text.Json elements. Path walks nested object properties
 * and returns null on any miss, and each typed reader builds on it. The readers turn strings,
 * numbers or booleans into the wanted type, or fall back to null, zero or false instead of
 * throwing. UnwrapArray finds the item array in a response that either is an array or wraps one
 * under a common property name.
 */
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

internal static class JsonX
{
    /// <summary>Nesne özellikleri boyunca gezinir; eksik alan, nesne olmayan ara düğüm ya da null değer için null döner, fırlatmaz.</summary>
    public static JsonElement? Path(this JsonElement el, params string[] path)
    {
        var cur = el;
        foreach (var seg in path)
        {
            // Stopping at a non-object node avoids the exception TryGetProperty throws on arrays
            // and scalars.
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(seg, out var next))
                return null;
            cur = next;
        }
        // A property that is present but null reads the same as a missing one.
        return cur.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : cur;
    }

    /// <summary>String/number/bool alanları düz string olarak okur.</summary>
    public static string? Str(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        // Numbers keep their raw JSON text, so 12.50 yields "12.50" with no culture formatting.
        return v is null ? null : v.Value.ValueKind switch
        {
            JsonValueKind.String => v.Value.GetString(),
            JsonValueKind.Number => v.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Missing values, other kinds and numbers outside the decimal range give 0m. Strings go
    /// through MoneyMath.ParseInvariant and numbers through MoneyMath.Round.
    /// </summary>
    public static decimal Dec(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        if (v is null) return 0m;
        return v.Value.ValueKind switch
        {
            JsonValueKind.String => MoneyMath.ParseInvariant(v.Value.GetString()),
            JsonValueKind.Number when v.Value.TryGetDecimal(out var d) => MoneyMath.Round(d),
            _ => 0m,
        };
    }

    /// <summary>
    /// Tells an absent or null field (null) apart from one that is present but unreadable, which
    /// still gives 0m through Dec.
    /// </summary>
    public static decimal? DecOrNull(this JsonElement el, params string[] path)
        => el.Path(path) is null ? null : el.Dec(path);

    public static double? Dbl(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        if (v is null) return null;
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetDouble(out var d)) return d;
        if (v.Value.ValueKind == JsonValueKind.String && double.TryParse(v.Value.GetString(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
            return d;
        return null;
    }

    public static long? Long(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        if (v is null) return null;
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetInt64(out var l)) return l;
        if (v.Value.ValueKind == JsonValueKind.String && long.TryParse(v.Value.GetString(),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l))
            return l;
        // Fractional numbers fail TryGetInt64 and reach this cast, so 3.9 yields 3 by truncation.
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetDouble(out var d)) return (long)d;
        return null;
    }

    public static bool Bool(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        // Only a JSON true, or a string that bool.TryParse reads as true, gives true; 1 gives
        // false.
        if (v is null) return false;
        return v.Value.ValueKind switch
        {
            JsonValueKind.String => bool.TryParse(v.Value.GetString(), out var b) && b,
            JsonValueKind.True => true,
            _ => false,
        };
    }

    /// <summary>ISO-8601 string VEYA epoch ms/sn number olarak okunur.</summary>
    public static DateTimeOffset? Date(this JsonElement el, params string[] path)
    {
        var v = el.Path(path);
        if (v is null) return null;
        if (v.Value.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(v.Value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
            return d;
        // Numbers above 100000000000 count as milliseconds and the rest as seconds, so a 13-digit
        // value is read as milliseconds and a 10-digit value as seconds.
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetInt64(out var ms))
            return ms > 100000000000L ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.FromUnixTimeSeconds(ms);
        return null;
    }

    public static IEnumerable<JsonElement> Arr(this JsonElement el, params string[] path)
    {
        // With no path, the element itself is checked. Items are copied to a list, and a non-array
        // gives an empty sequence.
        var v = path.Length == 0 ? el : el.Path(path);
        return v is { ValueKind: JsonValueKind.Array } ? v.Value.EnumerateArray().ToList() : Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Bir yanıtın kök nesnesindeki diziyi bilinen aday adlar üzerinden okur.
    /// </summary>
    public static IEnumerable<JsonElement> UnwrapArray(this JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().ToList();
        // Names are tried in this order and the first array found wins. An object under a name is
        // searched recursively, which ends the search at that name even if it holds no array.
        foreach (var name in new[] { "data", "content", "orders", "items", "result" })
        {
            var v = root.Path(name);
            if (v is { ValueKind: JsonValueKind.Array }) return v.Value.EnumerateArray().ToList();
            if (v is { ValueKind: JsonValueKind.Object }) return UnwrapArray(v.Value);
        }
        return Array.Empty<JsonElement>();
    }
}
