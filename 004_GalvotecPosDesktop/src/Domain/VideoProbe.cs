namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// What a probe read off a candidate signage video: its duration, frame
/// size, rotation, whether it is H.264, whether it carries audio, its size
/// in bytes and its frame rate.
/// </summary>
public sealed record VideoProbe(
    double Seconds,
    int Width,
    int Height,
    int Rotation,
    bool IsH264,
    bool HasAudio,
    long Bytes,
    double FramesPerSecond)
{
    /// <summary>Average video bitrate in kilobits/second (0 when unknown).</summary>
    public double AverageKbps => Seconds > 0 ? Bytes * 8d / 1000d / Seconds : 0;
}
