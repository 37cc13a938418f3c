namespace Galvotec.Pos.Printing.Documents;

/// <summary>
/// GS v 0 ile basılan tek renkli raster: nokta başına 1 bit (1 = siyah), satırlar bayta yuvarlanır,
/// her baytın en yüksek biti en soldaki noktadır.
/// </summary>
public sealed class MonoBitmap
{
    public MonoBitmap(int width, int height, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width), "Görüntü en az 1×1 nokta olmalı.");
        if (data.Length != (width + 7) / 8 * height)
            throw new ArgumentException("Görüntü verisinin uzunluğu boyutla uyuşmuyor.", nameof(data));
        Width = width;
        Height = height;
        Data = data;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }
    public int BytesPerRow => (Width + 7) / 8;

    public bool IsBlack(int x, int y) => (Data[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;

    /// <summary>Ayarlarda base64 saklanan logo; boyut ya da veri geçersizse <c>null</c>.</summary>
    public static MonoBitmap? TryFromBase64(int width, int height, string? base64)
    {
        if (width < 1 || height < 1 || string.IsNullOrWhiteSpace(base64))
            return null;
        var buffer = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64.Trim(), buffer, out var written)
            || written != (width + 7) / 8 * height)
            return null;
        return new MonoBitmap(width, height, buffer[..written]);
    }
}
