using System.IO;
using System.Text.Json;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Machine-scope prefill for the pairing controls, read from a small JSON file under
/// %ProgramData%. NEVER throws — every failure is treated as "no defaults" and leaves the
/// pairing controls empty.
/// </summary>
public static class MachineDefaults
{
    /// <summary>
    /// Files over 16 KiB are ignored without being read.
    /// </summary>
    private const long MaxFileBytes = 16 * 1024;

    /// <summary>Settable so tests can point at another file.</summary>
    public static string FilePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galvotec.Pos", "Desktop", "defaults.json");

    public static string? ReadServerUrl() => ReadServerUrlFrom(FilePath);

    public static DesktopMachineDefaults? Read() => ReadFrom(FilePath);

    internal static DesktopMachineDefaults? ReadFrom(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or oversized file gives null, not an empty defaults record.
            if (!info.Exists || info.Length > MaxFileBytes) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var look = Text("look");
            var code = Text("operatorCode");
            var autoEnter = root.TryGetProperty("autoEnter", out var auto) && auto.ValueKind == JsonValueKind.True;

            // Only the known looks pass, in their canonical spelling.
            var knownLook = string.Equals(look, "klasik", StringComparison.OrdinalIgnoreCase) ? "klasik"
                : string.Equals(look, "sade", StringComparison.OrdinalIgnoreCase) ? "sade"
                : null;
            // Reads and parses the file a second time; a change between the two reads can give
            // mismatched fields.
            var serverUrl = ReadServerUrlFrom(path);
            // An operator code is kept only when it carries 64 hex digits.
            var operatorCode = code is null || code.Length <= 0 || code.Count(Uri.IsHexDigit) != 64 ? null : code;
            return new DesktopMachineDefaults(knownLook, serverUrl, operatorCode, autoEnter);

            string? Text(string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()?.Trim()
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal static string? ReadServerUrlFrom(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("serverBaseUrl", out var url)
                || url.ValueKind != JsonValueKind.String)
                return null;
            // Plain http(s) origins only; anything carrying credentials is refused.
            return Uri.TryCreate(url.GetString()?.Trim(), UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && string.IsNullOrEmpty(uri.UserInfo)
                ? uri.GetLeftPart(UriPartial.Authority)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
