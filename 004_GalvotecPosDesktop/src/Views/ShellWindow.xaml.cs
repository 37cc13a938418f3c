/*
 * Sizes and centres the main window in the primary work area at construction, and can swap in an
 * alternate frame. It moves itself to a saved monitor as soon as a native handle exists. After the
 * first render it checks once more and moves again if the window landed on a different monitor.
 * Keys and text are previewed at window level and handed to the ShellViewModel unless a focused
 * text field should keep them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views;

public partial class ShellWindow : Window
{
    private readonly Services.CustomerDisplay.DisplayMonitor? _startupTarget;
    private bool _startupChecked;

    public ShellWindow()
    {
        InitializeComponent();
        if (Infrastructure.LookChoice.IsYeni) UseYeniFrame();
        var work = SystemParameters.WorkArea;
        var rect = PrimaryStartupRect(work, Width, Height);
        Left = rect.Left;
        Top = rect.Top;
        Width = rect.Width;
        Height = rect.Height;
    }

    public Services.CustomerDisplay.DisplayMonitor? StartupTarget
    {
        get => _startupTarget;
        init
        {
            _startupTarget = value;
            // A non-null target forces the Normal window state, and a null target leaves the state
            // as it is.
            if (value is not null) WindowState = WindowState.Normal;
        }
    }

    public static Services.CustomerDisplay.DisplayMonitor? ChosenStartupMonitor(string? savedId, string? savedName)
    {
        // Returns null when no monitor was saved, without enumerating monitors.
        if (!Services.CustomerDisplay.MonitorIdentity.HasChoice(savedId, savedName)) return null;
        var monitors = new Services.CustomerDisplay.Win32DisplayMonitors().List();
        return Services.CustomerDisplay.ShellPlacement.MoveTarget(monitors, savedId, savedName);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // SourceInitialized is the first point with a native window handle, and it comes before
        // the window is shown.
        if (StartupTarget is { } chosen) Services.CustomerDisplay.Win32DisplayMonitors.MoveWindowTo(this, chosen);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // _startupChecked limits this correction to the first rendering.
        if (StartupTarget is not { } chosen || _startupChecked) return;
        _startupChecked = true;
        var onMonitor = new Services.CustomerDisplay.Win32DisplayMonitors().PosHomeMonitor();
        // Moves again only when the current monitor is known and its device name differs, ignoring
        // case.
        if (onMonitor is not null && !onMonitor.Equals(chosen.DeviceName, StringComparison.OrdinalIgnoreCase))
            Services.CustomerDisplay.Win32DisplayMonitors.MoveWindowTo(this, chosen);
    }

    /// <summary>
    /// For example, a 1920x1040 work area at (0,0) and a 1200x800 window give left 360 and top 120.
    /// A size larger than the area is clamped to it, so the window sits at the area's corner.
    /// </summary>
    internal static Rect PrimaryStartupRect(Rect workArea, double width, double height)
    {
        var clampedWidth = Math.Min(width, workArea.Width);
        var clampedHeight = Math.Min(height, workArea.Height);
        var left = workArea.Left + (workArea.Width - clampedWidth) / 2;
        var top = workArea.Top + (workArea.Height - clampedHeight) / 2;
        return new Rect(left, top, clampedWidth, clampedHeight);
    }

    private void UseYeniFrame()
    {
        // The app bar and status bar give way to the frame in row 0. The backdrop, inserted at
        // index 0 last, spans four rows beneath every other child.
        ShellRoot.Children.Remove(AppBarRoot);
        ShellRoot.Children.Remove(StatusBarRoot);

        var frame = new Yeni.YeniFrame();
        Grid.SetRow(frame, 0);
        frame.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(ShellViewModel.ShowNavigation))
        {
            Converter = (System.Windows.Data.IValueConverter)FindResource("BoolToVis")
        });
        ShellRoot.Children.Insert(0, frame);

        var backdrop = new Yeni.YeniBackdrop();
        Grid.SetRowSpan(backdrop, 4);
        ShellRoot.Children.Insert(0, backdrop);

        SetResourceReference(BackgroundProperty, "Lk.B.Bg.Base");
        SetResourceReference(ForegroundProperty, "Lk.B.Ink.Default");
    }

    private ShellViewModel? Vm => DataContext as ShellViewModel;

    private static bool IsTextInputFocused => Keyboard.FocusedElement switch
    {
        System.Windows.Controls.Primitives.TextBoxBase => true,
        System.Windows.Controls.PasswordBox => true,
        System.Windows.Controls.ComboBox { IsEditable: true } => true,
        System.Windows.Controls.DatePicker => true,
        _ => false
    };

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is null) return;
        // While a blocking update is in progress, every key is swallowed.
        if (Vm.UpdateProgress is { IsBlocking: true }) { e.Handled = true; return; }
        var normalized = e.Key == Key.System ? e.SystemKey : e.Key;
        // System is reported for Alt combinations, so the real key is taken from SystemKey. F1 to
        // F12, Escape and Return still reach the view model while a text field has focus.
        var functionKey = normalized is >= Key.F1 and <= Key.F12 or Key.Escape or Key.Return;
        if (IsTextInputFocused && !functionKey) return;

        // A multi-line text box keeps Return for its own new lines.
        if (normalized == Key.Return && Keyboard.FocusedElement is TextBox { AcceptsReturn: true }) return;
        if (Vm.HandleKey(normalized, Keyboard.Modifiers)) e.Handled = true;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Text goes to the view model only when no text-input control has focus.
        if (Vm is null || IsTextInputFocused || string.IsNullOrEmpty(e.Text)) return;
        if (Vm.HandleText(e.Text)) e.Handled = true;
    }
}
