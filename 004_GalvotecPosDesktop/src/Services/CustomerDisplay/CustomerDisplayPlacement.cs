namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Gerçek piksel dikdörtgeni. Müşteri ekranı yerleşim hesapları gerçek pikseller üzerinden yapılır.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are exclusive edges: Left 100 plus Width 50 gives Right 150.
    /// </summary>
    public int Right => Left + Width;

    public int Bottom => Top + Height;

    /// <summary>
    /// Tam monitör alanı.
    /// </summary>
    public static PixelRect Of(DisplayMonitor m) => new(m.Left, m.Top, m.Width, m.Height);

    /// <summary>
    /// Bu dikdörtgen, <paramref name="outer"/> alanının içinde mi (toleransla)?
    /// </summary>
    public bool IsInside(PixelRect outer, int tolerance = 2) =>
        Left >= outer.Left - tolerance && Top >= outer.Top - tolerance &&
        Right <= outer.Right + tolerance && Bottom <= outer.Bottom + tolerance;
}

/// <summary>
/// WPF'in anlayacağı birimde dikdörtgen (device-independent pixel).
/// </summary>
public readonly record struct DipRect(double Left, double Top, double Width, double Height);

/// <summary>
/// SetWindowPos çağrısının parametreleri.
/// </summary>
public readonly record struct WindowPosCall(IntPtr InsertAfter, PixelRect Rect, uint Flags)
{
    /// <summary>
    /// True only when every bit of the flag is set, so a combined mask must be fully present.
    /// </summary>
    public bool Has(uint flag) => (Flags & flag) == flag;
}

/// <summary>
/// Müşteri ekranının gerçek piksel cinsinden yerleşim kuralları. Hesaplar saf;
/// SetWindowPos çağrıları burada yalnız planlanır.
/// </summary>
public static class CustomerDisplayPlacement
{
    // SetWindowPos yerleşim ve bayraklarının tamamı.

    /// <summary>
    /// Pencere en üst katmana alınır (SetWindowPos HWND_TOPMOST).
    /// </summary>
    public const nint HwndTopmost = -1;

    /// <summary>
    /// Boyut verilen değerde kalır.
    /// (Win32 SWP_NOSIZE 0x0001)
    /// </summary>
    public const uint SwpNoSize = 0x0001;

    /// <summary>
    /// Konum verilen değerde kalır.
    /// (Win32 SWP_NOMOVE 0x0002)
    /// </summary>
    public const uint SwpNoMove = 0x0002;

    /// <summary>
    /// Z sırası değişmez.
    /// (Win32 SWP_NOZORDER 0x0004)
    /// </summary>
    public const uint SwpNoZOrder = 0x0004;

    /// <summary>
    /// Pencere etkinleştirilmez; müşteri ekranı POS'un etkinliğini bırakmaz.
    /// (Win32 SWP_NOACTIVATE 0x0010)
    /// </summary>
    public const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// Sahip pencerenin Z sırası değişmez.
    /// (Win32 SWP_NOOWNERZORDER 0x0200)
    /// </summary>
    public const uint SwpNoOwnerZOrder = 0x0200;

    /// <summary>
    /// Pencere topmost'tan çıkarılır (SetWindowPos HWND_NOTOPMOST).
    /// </summary>
    public const nint HwndNoTopmost = -2;

    /// <summary>
    /// Hedef monitörün tam alanı; pencere bunun birebiriyle yerleşir.
    /// </summary>
    public static PixelRect Target(DisplayMonitor monitor) => PixelRect.Of(monitor);

    /// <summary>
    /// İlk açılış: en üst katmana al + doğru yerleş + öne getir.
    /// </summary>
    public static WindowPosCall PlaceCall(DisplayMonitor monitor) =>
        new(HwndTopmost, Target(monitor), SwpNoOwnerZOrder | SwpNoActivate);

    /// <summary>
    /// Zero rect plus NOMOVE and NOSIZE means only the z-order changes; the window keeps its
    /// position and size and is not activated.
    /// </summary>
    private static readonly WindowPosCall KeepOnTopCallValue = new(HwndTopmost, default, SwpNoOwnerZOrder | SwpNoMove | SwpNoSize | SwpNoActivate);
    private static readonly WindowPosCall DropTopmostCallValue = new(HwndNoTopmost, default, SwpNoOwnerZOrder | SwpNoMove | SwpNoSize | SwpNoActivate);

    /// <summary>
    /// Periyodik/kurtarma: dokunma, yalnız topmost'u koru.
    /// </summary>
    public static WindowPosCall KeepOnTopCall => KeepOnTopCallValue;

    /// <summary>
    /// Topmost'tan çıkar; pencere yerinden ve boyutundan oynatılmaz.
    /// </summary>
    public static WindowPosCall DropTopmostCall => DropTopmostCallValue;

    /// <summary>
    /// POS penceresiyle kesişen bağlı monitörlerin aygıt adları.
    /// </summary>
    public static IReadOnlyList<string> MonitorsTouching(
        IReadOnlyList<DisplayMonitor> monitors,
        PixelRect posWindow) =>
        monitors.Where(m => Overlaps(PixelRect.Of(m), posWindow, 2)).Select(m => m.DeviceName).ToList();

    /// <summary>
    /// İki dikdörtgen birbirini toleranstan fazla keser mi (sınır temasından başka).
    /// </summary>
    public static bool Overlaps(PixelRect a, PixelRect b, int tolerance = 2) =>
        Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > tolerance &&
        Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > tolerance;

    /// <summary>
    /// Pencerenin hedef monitöre ve POS monitörüne göre durumu.
    /// </summary>
    public enum PlacementState
    {
        /// <summary>
        /// Hedefi kaplıyor ve POS monitörüyle çakışmıyor.
        /// </summary>
        Covering,

        /// <summary>
        /// Hedefin içinde, ama tamamını kaplamıyor.
        /// </summary>
        Shrunk,

        /// <summary>
        /// Boyutu geçersiz ya da hedefin dışına taşıyor.
        /// </summary>
        Misplaced,

        /// <summary>
        /// POS monitörüyle çakışıyor.
        /// </summary>
        OnPosMonitor,
    }

    /// <summary>
    /// Pencerenin anlık dikdörtgenini hedef ve POS monitörüne göre sınıflandırır.
    /// </summary>
    public static PlacementState Check(PixelRect? window, DisplayMonitor target, PixelRect? posMonitor)
    {
        // A null or zero-sized rectangle cannot be judged against any monitor, so it counts as
        // misplaced.
        if (window is not { Width: > 0, Height: > 0 } wr)
        {
            return PlacementState.Misplaced;
        }

        // Overlap with the POS monitor is checked first, so a window that also covers the target
        // is still reported as on the POS monitor.
        if (posMonitor is { } p && Overlaps(wr, p))
        {
            return PlacementState.OnPosMonitor;
        }

        // Covering must be tested before IsPlaced, because a covering window is also inside the
        // target and would otherwise read as shrunk.
        if (Covers(wr, target))
        {
            return PlacementState.Covering;
        }

        return IsPlaced(wr, target) ? PlacementState.Shrunk : PlacementState.Misplaced;
    }

    /// <summary>
    /// Pencere hedef monitörün tam alanını tolerans içinde kaplıyor mu.
    /// </summary>
    public static bool Covers(PixelRect window, DisplayMonitor target, int tolerance = 2)
    {
        // Each edge may be off by up to the tolerance, so 2 px of border slack still counts as
        // covering.
        var area = Target(target);
        return Math.Abs(window.Left - area.Left) <= tolerance &&
               Math.Abs(window.Top - area.Top) <= tolerance &&
               Math.Abs(window.Right - area.Right) <= tolerance &&
               Math.Abs(window.Bottom - area.Bottom) <= tolerance;
    }

    /// <summary>
    /// Monitör sınırlarını mantık birimlerine (DIP) çevirir.
    /// </summary>
    public static DipRect ToDips(DisplayMonitor monitor)
    {
        // Dividing physical pixels by the scale gives DIPs: at 1.5 scale, a 1920 px width becomes
        // 1280.
        var s = monitor.Scale;
        return new DipRect(monitor.Left / s, monitor.Top / s, monitor.Width / s, monitor.Height / s);
    }

    /// <summary>
    /// Pencere geçerli boyutta ve hedef monitörün içinde mi.
    /// </summary>
    public static bool IsPlaced(PixelRect window, DisplayMonitor target) =>
        window.Width > 0 && window.Height > 0 && window.IsInside(Target(target));

    /// <summary>
    /// Görseli kutuya sığdırmak ya da kutuyu doldurmak için çözme genişliği;
    /// küçültme gerekmiyorsa 0.
    /// </summary>
    public static int DecodeWidthFor(int sourceWidth, int sourceHeight, int boxWidth, int boxHeight, bool fill)
    {
        // Any zero or negative size means no decode width can be chosen; 0 tells the caller to
        // decode at full size.
        if (sourceWidth < 1 || sourceHeight < 1 || boxWidth < 1 || boxHeight < 1)
        {
            return 0;
        }

        var byWidth = (double)boxWidth / sourceWidth;
        var byHeight = (double)boxHeight / sourceHeight;
        // Fill uses the larger ratio so the box is covered with cropping; fit uses the smaller so
        // the whole image stays inside. For a 4000x2000 source in a 1000x1000 box, fit scales by
        // 0.25 and fill by 0.5.
        var scale = fill ? Math.Max(byWidth, byHeight) : Math.Min(byWidth, byHeight);
        // At a scale of 1 or more the image would only be enlarged, so decoding at its own size is
        // enough.
        if (scale >= 1)
        {
            return 0;
        }

        // Rounded up so the decoded image is never narrower than the box needs; 4000 at 0.25 gives
        // 1000, and at least 1.
        return Math.Max(1, (int)Math.Ceiling(sourceWidth * scale));
    }
}
