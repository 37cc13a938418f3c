using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Enter-only fades and slides. When animation is not allowed every helper leaves the
/// element in its final state at once.
///
/// Animation is off when any of these holds:
///   - the Windows setting <see cref="SystemParameters.ClientAreaAnimation"/> is off;
///   - the machine has no hardware rendering tier, or the process renders in software;
///   - <see cref="ForceReduced"/> is set.
/// </summary>
public static class MotionPolicy
{
    /// <summary>Fade of a screen change (900 ms).</summary>
    public static readonly TimeSpan SlideFade = TimeSpan.FromMilliseconds(900);

    /// <summary>Shared, frozen cubic ease-out used by every animation here.</summary>
    private static readonly IEasingFunction Ease = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });

    /// <summary>
    /// Panel fade and list-row slide, both in the same cubic ease-out and much shorter than the
    /// screen fade.
    /// </summary>
    public static readonly TimeSpan PanelFade = TimeSpan.FromMilliseconds(280);
    public static readonly TimeSpan RowSlide = TimeSpan.FromMilliseconds(260);

    /// <summary>
    /// Extra disable, off by default, for machines whose hardware would allow animation
    /// but that should still stay static.
    /// </summary>
    public static bool ForceReduced { get; set; }

    /// <summary>True when animations may run on this machine and process.</summary>
    public static bool Enabled => Allows(
        SystemParameters.ClientAreaAnimation,
        RenderCapability.Tier >> 16,
        RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly,
        ForceReduced);

    /// <summary>The pure switch behind <see cref="Enabled"/>.</summary>
    public static bool Allows(bool clientAreaAnimation, int renderTier, bool softwareOnly, bool forceReduced) =>
        !forceReduced
        && clientAreaAnimation
        && renderTier > 0
        && !softwareOnly;

    /// <summary>
    /// A frozen easing function can be shared across all animations and threads without copying.
    /// </summary>
    private static IEasingFunction Freeze(CubicEase e) { e.Freeze(); return e; }

    /// <summary>
    /// Transparent → opaque over <paramref name="duration"/>. Any running opacity
    /// animation is released first. Without animation the element is made opaque at once.
    ///
    /// <paramref name="done"/> runs once the fade has completed, or immediately when
    /// animation is off.
    /// </summary>
    public static void FadeIn(UIElement element, TimeSpan duration, Action? done = null)
    {
        // Clearing the animation first matters: otherwise an earlier fade still holds Opacity and
        // the local assignment below would not show.
        element.BeginAnimation(UIElement.OpacityProperty, null);

        // Read on every call, so a ForceReduced or system setting change applies to the next
        // animation.
        if (!Enabled)
        {
            element.Opacity = 1;
            done?.Invoke();
            return;
        }

        var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = Ease };
        // Completed fires only if this animation runs to the end; a later BeginAnimation that
        // replaces it means done never runs.
        if (done is not null) fade.Completed += (_, _) => done();
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Fades <paramref name="element"/> in while sliding it from an offset of
    /// (<paramref name="dx"/>, <paramref name="dy"/>) to its place over
    /// <paramref name="duration"/>. A reusable TranslateTransform is put on the element
    /// and reset to zero first, so without animation no offset remains.
    /// </summary>
    public static void Enter(UIElement element, TimeSpan duration, double dx, double dy)
    {
        // A frozen transform cannot be animated or reset, so it is replaced; any other transform
        // on the element is also replaced.
        if (element.RenderTransform is not TranslateTransform t || t.IsFrozen)
            element.RenderTransform = t = new TranslateTransform();

        // Release running slides before zeroing, or the animated value would hide the assignment
        // of zero.
        t.BeginAnimation(TranslateTransform.XProperty, null);
        t.BeginAnimation(TranslateTransform.YProperty, null);
        t.X = 0;
        t.Y = 0;

        FadeIn(element, duration);

        // Only the axes with a nonzero offset are animated; a zero axis simply stays at its reset
        // value of zero.
        if (!Enabled) return;
        if (dx != 0) t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(dx, 0, duration) { EasingFunction = Ease });
        if (dy != 0) t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(dy, 0, duration) { EasingFunction = Ease });
    }
}
