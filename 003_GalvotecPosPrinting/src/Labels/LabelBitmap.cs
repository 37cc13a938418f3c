/*
 * Holds a packed 1-bit monochrome image and answers pixel, black-count and ink-extent queries on
 * it.
 */
using System.Numerics;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Tek renkli etiket görüntüsü: nokta başına 1 bit, satırlar bayta yuvarlanır, en soldaki nokta en yüksek bittir.
/// </summary>
public sealed class LabelBitmap
{
    public const int MaxSide = 2000;

    public LabelBitmap(int width, int height, byte[] data)
    {
        // Both sides must be 8–2000 dots, and data must hold exactly BytesPerRow × height bytes;
        // for example, width 10 needs 2 bytes per row. The passed array itself becomes Data.
        if (width < 8 || width > MaxSide || height < 8 || height > MaxSide)
            throw new ArgumentOutOfRangeException(nameof(width), "Etiket 8–2000 nokta olmalı.");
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

    /// <summary>
    /// For example, x = 10 reads byte 1 of the row with mask 0x80 &gt;&gt; 2 = 0x20.
    /// </summary>
    public bool IsBlack(int x, int y) => (Data[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;

    public int BlackCount()
    {
        int count = 0;
        foreach (byte b in Data) count += BitOperations.PopCount(b);
        return count;
    }

    /// <summary>Siyah noktaları saran kutu (sağ ve alt hariç) ya da hiç siyah yoksa null.</summary>
    public (int Left, int Top, int Right, int Bottom)? InkBounds()
    {
        // Starts with an inverted box and widens it for each black dot. Rows run top to bottom, so
        // bottom is simply the last row with ink.
        int left = Width, top = Height, right = -1, bottom = -1;
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                if (!IsBlack(x, y)) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                bottom = y;
            }
        }
        // Right and bottom are one past the last inked dot.
        return right >= 0 ? (left, top, right + 1, bottom + 1) : null;
    }
}
