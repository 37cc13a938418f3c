using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>The attached monitors as Windows reports them (EnumDisplayMonitors), and the till window on them.</summary>
public sealed class Win32DisplayMonitors : IDisplayMonitors
{
    private const int MonitorInfoFPrimary = 1;
    private const uint MonitorDefaultToNearest = 2;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    public IReadOnlyList<DisplayMonitor> List()
    {
        var list = new List<DisplayMonitor>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (handle, _, _, _) =>
        {
            if (Describe(handle) is { } monitor) list.Add(monitor);
            return true;
        }, IntPtr.Zero);
        return list;
    }

    public IReadOnlyCollection<string> PosMonitors()
    {
        var window = PosWindowRect();
        return window is { } rect ? CustomerDisplayPlacement.MonitorsTouching(List(), rect) : [];
    }

    public string? PosHomeMonitor()
    {
        var handle = PosWindowHandle();
        return handle == IntPtr.Zero ? null : Describe(MonitorFromWindow(handle, MonitorDefaultToNearest))?.DeviceName;
    }

    public bool MovePosWindowTo(DisplayMonitor monitor) =>
        System.Windows.Application.Current?.MainWindow is { } window && MoveWindowTo(window, monitor);

    /// <summary>Moves a window onto the monitor; a maximised window is maximised again there.</summary>
    public static bool MoveWindowTo(Window window, DisplayMonitor monitor)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return false;
        var maximized = window.WindowState == WindowState.Maximized;
        if (maximized) window.WindowState = WindowState.Normal;
        var area = ShellPlacement.CenteredIn(PixelRect.Of(monitor), 0.8);
        var moved = SetWindowPos(handle, IntPtr.Zero, area.Left, area.Top, area.Width, area.Height, SwpNoZOrder | SwpNoActivate);
        if (maximized) window.WindowState = WindowState.Maximized;
        return moved;
    }

    private static IntPtr PosWindowHandle() =>
        System.Windows.Application.Current?.MainWindow is { } window ? new WindowInteropHelper(window).Handle : IntPtr.Zero;

    private static PixelRect? PosWindowRect()
    {
        var handle = PosWindowHandle();
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out var r)) return null;
        return new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    private static DisplayMonitor? Describe(IntPtr handle)
    {
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (handle == IntPtr.Zero || !GetMonitorInfo(handle, ref info)) return null;
        var r = info.Monitor;
        var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        // The first monitor device under the adapter gives the monitor's own id.
        string? id = EnumDisplayDevices(info.DeviceName, 0, ref device, 1) && !string.IsNullOrEmpty(device.DeviceId)
            ? device.DeviceId
            : null;
        double scale = 1.0;
        if (GetDpiForMonitor(handle, 0, out var dpiX, out _) == 0 && dpiX > 0) scale = dpiX / 96.0;
        return new DisplayMonitor(info.DeviceName, id, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
            (info.Flags & MonitorInfoFPrimary) != 0, scale);
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
}
