/*
 * Brings a WPF window to the front from hidden, minimized or background states. It uses Win32
 * calls when the window has a native handle and falls back to WPF state otherwise.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Galvotec.Pos.Desktop.Infrastructure;

public static class WindowActivator
{
    const int restore = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint handle);

    public static void BringToFront(Window? window)
    {
        if (window is null)
            return;

        if (!window.IsVisible)
            window.Show();

        var handle = new WindowInteropHelper(window).Handle;
        // A zero handle means no native window exists yet, so the WPF WindowState is used instead.
        if (handle != IntPtr.Zero && IsIconic(handle))
            ShowWindow(handle, restore);
        else if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        if (handle != IntPtr.Zero)
            SetForegroundWindow(handle);

        // Setting and then clearing Topmost lifts the window above others without leaving it
        // permanently on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
