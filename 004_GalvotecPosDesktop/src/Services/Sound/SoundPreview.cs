namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// Canlı dinleme için geçici override — null alan = ayar dosyasındaki değer kullanılır.
/// </summary>
public sealed record SoundPreview(
    int? Volume = null,
    bool? Announce = null,
    string? Template = null,
    bool? UseCustomAnnouncement = null);
