/*
 * Parses command-line arguments into an immutable options record, rebuilding it with each
 * recognised switch. Option names match case-insensitively. Value options take the form
 * name=value. Values for server URL and capture directory may continue across following arguments.
 * After the loop, demo-only options are cleared or reduced when demo mode is off, and the capture
 * size is dropped when there is no capture directory.
 */
namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed record StartupOptions
{
    public bool Demo { get; init; }

    public string? ServerUrl { get; init; }

    public bool SoftwareRender { get; init; }

    public bool Smoke { get; init; }

    public string? CaptureDirectory { get; init; }

    public (int Width, int Height)? CaptureSize { get; init; }

    public bool Measure { get; init; }

    public bool AfterUpdate { get; init; }

    public bool AllowMultiple { get; init; }

    public string? FrameStats { get; init; }

    public static StartupOptions Parse(IEnumerable<string> args)
    {
        var result = new StartupOptions();
        string? pendingOption = null;

        foreach (var arg in args)
        {
            var value = arg.Trim();

            // A non-dash argument after --server-url= or --capture= is appended with a space. For
            // example, "--capture=C:\My" then "Shots" gives "C:\My Shots". The pending option
            // stays set, so further plain arguments keep appending.
            if (!value.StartsWith("-", StringComparison.Ordinal) && pendingOption is not null)
            {
                result = pendingOption != "--capture"
                    ? result with { ServerUrl = result.ServerUrl + " " + value }
                    : result with { CaptureDirectory = result.CaptureDirectory + " " + value };
                continue;
            }

            // Any dash argument, even one that is not recognised, ends continuation.
            pendingOption = null;

            // A bare --frame-stats means "summary". A --frame-stats= value is lowercased, and an
            // empty one is ignored because OptionValue returns null.
            if (IsOption(value, "--demo")) result = result with { Demo = true };
            else if (IsOption(value, "--measure")) result = result with { Measure = true };
            else if (IsOption(value, "--software-render")) result = result with { SoftwareRender = true };
            else if (IsOption(value, "--smoke")) result = result with { Smoke = true };
            else if (IsOption(value, "--after-update") || IsOption(value, "--after_update")) result = result with { AfterUpdate = true };
            else if (IsOption(value, "--allow-multiple")) result = result with { AllowMultiple = true };
            else if (IsOption(value, "--frame-stats")) result = result with { FrameStats = "summary" };
            else if (OptionValue(value, "--frame-stats") is { } frameStats) result = result with { FrameStats = frameStats.ToLowerInvariant() };
            else if (OptionValue(value, "--server-url") is { } serverUrl)
            {
                result = result with { ServerUrl = serverUrl };
                pendingOption = "--server-url";
            }
            else if (OptionValue(value, "--capture") is { } capture)
            {
                result = result with { CaptureDirectory = capture };
                pendingOption = "--capture";
            }
            else if (OptionValue(value, "--capture-size") is { } size)
            {
                // An invalid or out-of-range size is silently ignored, and any earlier valid size
                // is kept.
                if (ParseSize(size) is { } size_)
                    result = result with { CaptureSize = size_ };
            }
        }

        // Outside demo mode, capture and measuring are switched off, and any frame-stats request
        // is downgraded to "summary".
        if (!result.Demo)
            result = result with { CaptureDirectory = null, Measure = false, FrameStats = result.FrameStats is null ? null : "summary" };
        // A capture size means nothing without a capture directory.
        if (result.CaptureDirectory is null)
            result = result with { CaptureSize = null };

        return result;
    }

    static bool IsOption(string value, string name) =>
        string.Equals(value, name, StringComparison.OrdinalIgnoreCase);

    internal static (int Width, int Height)? ParseSize(string value)
    {
        // Accepts either the letter x or the multiplication sign, for example "1280×720" gives
        // (1280, 720).
        var parts = value.ToLowerInvariant().Split('x', '×');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var width) ||
            !int.TryParse(parts[1], out var height))
        {
            return null;
        }

        // Both dimensions must be in range, so "200x200" or "4000x2000" gives null.
        return width is >= 320 and <= 3840 && height is >= 320 and <= 2160
            ? (width, height)
            : null;
    }

    static string? OptionValue(string value, string name)
    {
        // Only the name=value form matches, and surrounding quotes are stripped. For example
        // "--capture=\"out\"" gives "out", while "--capture=" gives null.
        if (!value.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            return null;

        var parsed = value[(name.Length + 1)..].Trim('"');
        return parsed.Length == 0 ? null : parsed;
    }
}
