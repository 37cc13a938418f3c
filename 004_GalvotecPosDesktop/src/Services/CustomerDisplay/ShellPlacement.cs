using System.Linq;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Kabuk (POS penceresi) ve müşteri ekranı için monitör seçimi ve alan
/// hesabı — WPF'ten bağımsız saf kurallar.
/// </summary>
public static class ShellPlacement
{
    /// <summary>
    /// Kaydedilen kimliğe uyan monitör; yoksa birincil, o da yoksa ilk monitör.
    /// </summary>
    public static DisplayMonitor StartupMonitor(IReadOnlyList<DisplayMonitor> monitors, string savedId, string savedName) =>
        MonitorIdentity.Find(monitors, savedId, savedName)
        ?? monitors.FirstOrDefault(m => m.IsPrimary)
        ?? monitors.FirstOrDefault();

    /// <summary>
    /// Kaydedilmiş seçim birincil olmayan bir monitörü gösteriyorsa o monitör, yoksa null.
    /// </summary>
    public static DisplayMonitor? MoveTarget(IReadOnlyList<DisplayMonitor> monitors, string savedId, string savedName)
    {
        // With no saved choice there is nothing to move to, even when a second monitor exists.
        if (!MonitorIdentity.HasChoice(savedId, savedName))
        {
            return null;
        }

        var target = StartupMonitor(monitors, savedId, savedName);
        // The primary monitor is also what StartupMonitor falls back to, so a missing or primary
        // choice yields null rather than a move.
        return target is { IsPrimary: false } ? target : null;
    }

    /// <summary>
    /// Alanın ortasında, verilen oranda küçültülmüş dikdörtgen.
    /// </summary>
    public static PixelRect CenteredIn(PixelRect area, double fraction)
    {
        // Truncated and kept at least 1 so a small fraction cannot give an empty rectangle; 1920
        // at 0.5 gives 960, with a left offset of 480.
        var width = Math.Max(1, (int)(area.Width * fraction));
        var height = Math.Max(1, (int)(area.Height * fraction));
        return new PixelRect(
            area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// İki ayrık monitörde POS ile müşteri ekranının yer değişimi planı: önce
    /// POS'un gideceği monitör, sonra şimdiki POS monitörü. İki monitör yoksa
    /// ya da çakışıyorlarsa null.
    /// </summary>
    public static (DisplayMonitor MoveTo, DisplayMonitor PosHome)? SwapPlan(IReadOnlyList<DisplayMonitor> monitors, string? posHome)
    {
        // Swapping is only planned for exactly two monitors that do not overlap.
        if (monitors.Count != 2 || monitors[0].Overlaps(monitors[1]))
        {
            return null;
        }

        // The POS monitor is matched by device name ignoring case; if that fails, primary is used,
        // then the first monitor.
        var currentHome = monitors.FirstOrDefault(m => posHome != null && m.DeviceName.Equals(posHome, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0];
        // Reference comparison works because currentHome is always one of the list's own elements.
        var moveTo = ReferenceEquals(monitors[0], currentHome) ? monitors[1] : monitors[0];
        return (moveTo, currentHome);
    }
}
