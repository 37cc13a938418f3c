using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Setup;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// ProbeAsync returns the first listed server whose Url equals the given URL exactly, or null.
    /// ScanAsync reports every server and then 100 percent before returning. found must not be
    /// null, while percent may be.
    /// </summary>
    private sealed class FakeDiscovery : IServerDiscovery
    {
        private readonly IReadOnlyList<DiscoveredServer> _servers;
        public FakeDiscovery(IReadOnlyList<DiscoveredServer> servers) => _servers = servers;

        public Task<DiscoveredServer?> ProbeAsync(string url, CancellationToken ct) =>
            Task.FromResult(_servers.FirstOrDefault(s => s.Url == url));

        public Task ScanAsync(IProgress<DiscoveredServer> found, IProgress<int> percent, CancellationToken ct)
        {
            foreach (var s in _servers) found.Report(s);
            percent?.Report(100);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every call reports pairing as supported and returns the same stored result, whatever URL,
    /// code or device name is passed. The fingerprint callback is never invoked.
    /// </summary>
    private sealed class FakePairing : ITerminalPairing
    {
        private readonly PairingResult _result;
        public FakePairing(PairingResult result) => _result = result;

        public Task<bool?> IsSupportedAsync(string serverUrl, CancellationToken ct) =>
            Task.FromResult<bool?>(true);

        public Task<PairingResult> PairAsync(string serverUrl, string code, string deviceName,
            CancellationToken ct, Func<string, CancellationToken, Task<bool>>? confirmFingerprint = null) =>
            Task.FromResult(_result);
    }

    private sealed record ElementBounds(string Screen, string Kind, string Label,
        double Width, double Height, double X, double Y);

    private sealed record ElementGap(string Screen, string A, string B, double Gap);

    private sealed record ElementAlignment(string Screen, string A, string B,
        double TopDiff, double BottomDiff, double HeightA, double HeightB, bool Shift);

    /// <summary>
    /// Entries run from largest to smallest width, and each label repeats the width.
    /// </summary>
    internal static readonly (int W, int H, string Label)[] Sizes =
    {
        (1920, 1000, "size-1920"), (1536, 814, "size-1536"), (1366, 768, "size-1366"),
        (1280, 720, "size-1280"), (1093, 614, "size-1093"), (1024, 768, "size-1024"),
    };

    /// <summary>
    /// Any path segment counts, so C:\shots\v1012\run gives true. Case is ignored.
    /// </summary>
    private bool IsV1012Only
    {
        get
        {
            if (_outputDirectory is null) return false;
            string trimmed = Path.TrimEndingDirectorySeparator(_outputDirectory);
            return trimmed
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                .Any(s => s.Equals("v1012", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Only the last folder name is checked, so C:\v3\run gives false. A folder named fix also
    /// counts here.
    /// </summary>
    private bool IsV3Tour
    {
        get
        {
            if (_outputDirectory is null) return false;
            string? name = Path.GetFileName(Path.TrimEndingDirectorySeparator(_outputDirectory));
            if (name is null) return false;
            return name.Equals("v3", StringComparison.OrdinalIgnoreCase)
                || name.Equals("v3-tour", StringComparison.OrdinalIgnoreCase)
                || IsFixFolderName(name);
        }
    }

    private static bool IsFixFolderName(string name) =>
        name.Equals("fix", StringComparison.OrdinalIgnoreCase);

    private bool IsFixTour =>
        _outputDirectory is not null && IsFixFolderName(Path.GetFileName(Path.TrimEndingDirectorySeparator(_outputDirectory)));

    /// <summary>
    /// Does nothing when the window content is not a DependencyObject or no visible element has a
    /// matching data context.
    /// </summary>
    private void BringIntoViewByDataContext<T>() where T : class
    {
        if (_window.Content is not DependencyObject root) return;
        FindVisibleByDataContext<T>(root)?.BringIntoView();
    }

    internal static TextBlock? FindVisibleTextBlock(DependencyObject root, string text)
    {
        // The element itself is tested before its children, and its text must match exactly.
        if (root is TextBlock tb && tb.Text == text && tb.IsVisible)
            return tb;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            TextBlock? found = FindVisibleTextBlock(VisualTreeHelper.GetChild(root, i), text);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// The root itself is never tested, only its descendants.
    /// </summary>
    internal static ScrollViewer? FindNamedScrollViewer(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv && sv.Name == "ContentScroll")
                return sv;
            ScrollViewer? found = FindNamedScrollViewer(child);
            if (found is not null) return found;
        }
        return null;
    }

    internal static string ShortText(string text)
    {
        // A single character in U+E000 through U+F8FF is shown by its code instead, so U+E10F
        // becomes "[glyph E10F]".
        if (text.Length == 1 && text[0] >= 0xE000 && text[0] <= 0xF8FF)
        {
            int code = text[0];
            return "[glyph " + code.ToString("X4") + "]";
        }
        text = text.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
        // Line breaks and tabs become spaces first. A 40-character text keeps its first 28
        // characters plus "...".
        if (text.Length <= 28) return text;
        return text.Substring(0, 28) + "...";
    }

    /// <summary>
    /// The value keeps at most one decimal, so 12.34 gives "home|12.3|Pay" and 12.0 gives
    /// "home|12|Pay". The decimal separator comes from the current culture.
    /// </summary>
    internal static string FormatRow(string screen, double value, string label) =>
        $"{screen}|{value:0.#}|{label}";

    internal static FrameworkElement? FindVisibleByDataContext<T>(DependencyObject root) where T : class
    {
        // The is-check also matches data contexts of types derived from T.
        if (root is FrameworkElement fe && fe.DataContext is T && fe.IsVisible)
            return fe;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            FrameworkElement? found = FindVisibleByDataContext<T>(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }
}
