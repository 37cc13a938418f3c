/*
 * Chooses between WPF software-only and default rendering for the whole process. When software is
 * chosen, it also lowers the default animation frame rate. The rendering choice comes from the
 * user setting, a force flag, the graphics tier and the machine's memory.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvotec.Pos.Desktop.Infrastructure;

public static class RenderModeHelper
{
    /// <summary>
    /// Works out to 4.5 GiB.
    /// </summary>
    const long LowMemoryThresholdBytes = 4L * 1024 * 1024 * 1024 + 512 * 1024 * 1024;

    public const int SoftwareAnimationFps = 20;

    static bool capperInstalled;

    /// <summary>
    /// Shifting right by 16 gives the WPF rendering tier number, where 0 means no hardware
    /// acceleration.
    /// </summary>
    public static int HardwareTier => RenderCapability.Tier >> 16;

    public static long PhysicalMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>
    /// The force flag beats the setting, and an explicit setting beats detection. Otherwise
    /// software is used on tier 0, or when memory is known and at most the threshold.
    /// </summary>
    public static bool ShouldUseSoftware(
        RenderModeSetting setting,
        bool forceSoftware,
        int hardwareTier,
        long physicalMemory) => forceSoftware || setting switch
        {
            RenderModeSetting.Software => true,
            RenderModeSetting.Hardware => false,
            _ => hardwareTier == 0 || (physicalMemory > 0 && physicalMemory <= LowMemoryThresholdBytes)
        };


    public static bool Apply(RenderModeSetting setting, bool forceSoftware)
    {
        var software = ShouldUseSoftware(setting, forceSoftware, HardwareTier, PhysicalMemoryBytes);
        RenderOptions.ProcessRenderMode = software ? RenderMode.SoftwareOnly : RenderMode.Default;
        if (software)
            LimitAnimationFrameRate();

        return software;
    }

    public static void LimitAnimationFrameRate()
    {
        // Metadata for a dependency property can be overridden only once per type, so a second
        // call must return early.
        if (capperInstalled) return;
        capperInstalled = true;

        Timeline.DesiredFrameRateProperty.OverrideMetadata(
            typeof(Timeline),
            new FrameworkPropertyMetadata { DefaultValue = SoftwareAnimationFps });
    }

    public static int? DefaultAnimationFps =>
        (int?)Timeline.DesiredFrameRateProperty.GetMetadata(typeof(Timeline)).DefaultValue;
}
