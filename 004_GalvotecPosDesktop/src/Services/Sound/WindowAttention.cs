using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Flashes the till window's taskbar button (FlashWindowEx) until the order is seen.</summary>
public sealed class WindowAttention : IWindowAttention
{
    private const uint FlashStop = 0;
    private const uint FlashAll = 3;
    private const uint FlashTimerNoForeground = 12;

    public void Request() => Flash(FlashAll | FlashTimerNoForeground);

    public void Clear() => Flash(FlashStop);

    private static void Flash(uint flags)
    {
        var app = System.Windows.Application.Current;
        app?.Dispatcher.BeginInvoke(() =>
        {
            if (app.MainWindow is not { } window) return;
            var info = new FlashInfo
            {
                Size = (uint)Marshal.SizeOf<FlashInfo>(),
                Window = new WindowInteropHelper(window).Handle,
                Flags = flags,
                Count = uint.MaxValue,
            };
            if (info.Window != IntPtr.Zero) FlashWindowEx(ref info);
        });
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
