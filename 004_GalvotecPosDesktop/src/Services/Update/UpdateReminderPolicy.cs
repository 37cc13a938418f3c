using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Version comparison and texts shared by the update reminder, the update screen and the admin page.</summary>
public static class UpdateReminderPolicy
{
    /// <summary>Shown when the updater could not be started now.</summary>
    public const string BusyText = "Güncelleme şu an başlatılamadı; program kapanınca ya da gece yeniden denenecek.";

    /// <summary>"2.1.0" for "2.1.0.0", "v2.1.0-beta+abc" and the like; null or unparsable text stays as given.</summary>
    public static string ShortVersion(string? version)
    {
        if (TryParseVersion(version) is not { } v) return version ?? string.Empty;
        return v.Build >= 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
    }

    /// <summary>Parses a version, ignoring a leading "v" and any "-…"/"+…" suffix; null when unparsable.</summary>
    public static Version? TryParseVersion(string? version)
    {
        var head = (version ?? string.Empty).Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return System.Version.TryParse(head.Contains('.') ? head : head + ".0", out var parsed) ? parsed : null;
    }

    /// <summary>Candidate is a higher version than current; unparsable text is never newer.</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        if (TryParseVersion(candidate) is not { } c) return false;
        if (TryParseVersion(current) is not { } v) return true;
        return Normalize(c) > Normalize(v);
    }

    /// <summary>The pending update is for a version this till already runs (or older).</summary>
    public static bool IsAlreadyInstalled(UpdateStatusDto status, string localVersion) =>
        status.Pending is { } p && !IsNewer(p.Version, localVersion);

    /// <summary>Open work that keeps an update from being installed now.</summary>
    public static IReadOnlyList<string> WorkBlockers(UpdateStatusDto status) =>
        status.WorkBlockers ?? [];

    // "2.1" and "2.1.0" compare equal.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
