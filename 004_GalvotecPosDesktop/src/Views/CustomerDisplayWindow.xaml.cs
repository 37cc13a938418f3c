using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Müşteriye dönük ikinci ekran penceresi: seçilen monitörün tam alanını çerçevesiz ve en üstte
/// kaplar, POS'un etkinliğini almaz. Yerinden oynarsa <see cref="Misplaced"/> ile servise bildirir.
/// </summary>
public partial class CustomerDisplayWindow : Window
{
    private DisplayMonitor? _target;
    private bool _placing;

    public CustomerDisplayWindow(CustomerDisplayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        LocationChanged += (_, _) => CheckMoved();
        SizeChanged += (_, _) => CheckMoved();
    }

    /// <summary>Pencere hedef monitörden kaydı (taşındı, küçüldü ya da POS ekranına geçti).</summary>
    public event Action? Misplaced;

    /// <summary>
    /// Sizes the window to the monitor in DIPs before the first Show, and through SetWindowPos in
    /// physical pixels once it has a handle. False when the monitor has no usable size.
    /// </summary>
    public bool PlaceOn(DisplayMonitor target)
    {
        if (target.Width < 1 || target.Height < 1) return false;
        _target = target;
        _placing = true;
        try
        {
            WindowState = WindowState.Normal;
            var dips = CustomerDisplayPlacement.ToDips(target);
            Left = dips.Left;
            Top = dips.Top;
            Width = dips.Width;
            Height = dips.Height;
            Apply(CustomerDisplayPlacement.PlaceCall(target));
        }
        finally
        {
            _placing = false;
        }
        return true;
    }

    /// <summary>
    /// Checks the real window rectangle against the target; a window that does not cover it is
    /// placed once more. True when it covers the target afterwards.
    /// </summary>
    public bool EnsurePlaced()
    {
        if (_target is not { } target) return false;
        if (State(target) == CustomerDisplayPlacement.PlacementState.Covering) return true;
        PlaceOn(target);
        return State(target) == CustomerDisplayPlacement.PlacementState.Covering;
    }

    private void CheckMoved()
    {
        if (_placing || !IsVisible || _target is not { } target) return;
        if (State(target) is CustomerDisplayPlacement.PlacementState.Misplaced
            or CustomerDisplayPlacement.PlacementState.OnPosMonitor)
            Misplaced?.Invoke();
    }

    private CustomerDisplayPlacement.PlacementState State(DisplayMonitor target)
    {
        var handle = new WindowInteropHelper(this).Handle;
        PixelRect? rect = handle != IntPtr.Zero && GetWindowRect(handle, out var r)
            ? new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
            : null;
        return CustomerDisplayPlacement.Check(rect, target, null);
    }

    private void Apply(WindowPosCall call)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        SetWindowPos(handle, call.InsertAfter, call.Rect.Left, call.Rect.Top, call.Rect.Width, call.Rect.Height, call.Flags);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
