namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>What an alarm does during quiet hours: play quieter (Quieter is the same choice) or repeat only once.</summary>
public enum QuietHoursMode
{
    Reduced,
    Quieter = Reduced,
    SingleRepeat
}
