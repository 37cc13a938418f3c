using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Result of the QR menu image check: the cleaned bytes, their content type and
/// dimensions, or an error code.
/// </summary>
public sealed record QrImageCheck(
    bool Ok,
    string? Error,
    string? ContentType,
    int Width,
    int Height,
    byte[]? Bytes)
{
    /// <summary>
    /// A failure carries only the error code, with zero dimensions and no bytes.
    /// </summary>
    public static QrImageCheck Fail(string error)
        => new(false, error, null, 0, 0, null);
}

public static class QrImageSanitizer
{
    public const string Jpeg = "image/jpeg";
    public const string Png = "image/png";
    public const string Webp = "image/webp";

    /// <summary>Magic-byte sniff, no decoder.</summary>
    public static string? Sniff(ReadOnlySpan<byte> b)
    {
        // Only the leading signature bytes are compared; later content is checked by the Clean
        // methods.
        if (b.Length >= 8 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 && b[4] == 13 && b[5] == 10 && b[6] == 26 && b[7] == 10) return Png;
        if (b.Length >= 3 && b[0] == 255 && b[1] == 216 && b[2] == 255) return Jpeg;
        // WebP needs bytes 0-3 and 8-11 matched; bytes 4-7 hold the RIFF size, which CleanWebp
        // checks.
        if (b.Length >= 12 && b[0] == 82 && b[1] == 73 && b[2] == 70 && b[3] == 70 && b[8] == 87 && b[9] == 69 && b[10] == 66 && b[11] == 80) return Webp;
        return null;
    }

    /// <summary>
    /// Size is checked before any parsing, so an oversized upload is refused without being scanned.
    /// </summary>
    public static QrImageCheck Check(byte[] input, string? declaredType, int maxBytes, int maxSide)
    {
        if (input.Length == 0) return QrImageCheck.Fail("qrmenu_image_empty");
        if (input.Length > maxBytes) return QrImageCheck.Fail("qrmenu_image_too_large");

        var type = Sniff(input);
        if (type is null) return QrImageCheck.Fail("qrmenu_image_type");
        // A declared type must match the sniffed one; a null declared type skips this check.
        if (declaredType is not null && !string.Equals(declaredType, type, StringComparison.OrdinalIgnoreCase))
            return QrImageCheck.Fail("qrmenu_image_type_mismatch");

        // Everything below is bounds-checked; any OutOfRange is an impostor,
        // and an impostor is refused, never best-effort cleaned.
        try
        {
            (byte[] clean, int width, int height)? cleaned = type switch
            {
                Jpeg => CleanJpeg(input),
                Png => CleanPng(input),
                _ => CleanWebp(input),
            };
            if (cleaned is null) return QrImageCheck.Fail("qrmenu_image_corrupt");
            var (bytes, w, h) = cleaned.Value;
            // A header that parses but gives zero width or height is treated as corrupt.
            if (w <= 0 || h <= 0) return QrImageCheck.Fail("qrmenu_image_corrupt");
            if (w > maxSide || h > maxSide) return QrImageCheck.Fail("qrmenu_image_dimensions");
            return new QrImageCheck(true, null, type, w, h, bytes);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            return QrImageCheck.Fail("qrmenu_image_corrupt");
        }
    }

    // Copies the JPEG segment by segment, leaving out the metadata carriers and
    // reading the frame size from the SOF header.
    private static (byte[] Bytes, int Width, int Height)? CleanJpeg(byte[] b)
    {
        using var ms = new MemoryStream(b.Length);
        ms.WriteByte(0xFF); ms.WriteByte(0xD8);
        int i = 2, w = 0, h = 0;
        bool found = false;
        while (i < b.Length)
        {
            // Each segment must start with 0xFF; anything else between segments means a malformed
            // file.
            if (b[i] != 0xFF) return null;
            while (i < b.Length && b[i] == 0xFF) i++;
            if (i >= b.Length) return null;
            byte m = b[i++];
            if (m == 0xD9) { ms.WriteByte(0xFF); ms.WriteByte(0xD9); break; }
            // RST0-RST7 and TEM are standalone markers with no length field.
            if (m is >= 0xD0 and <= 0xD7 || m == 0x01) { ms.WriteByte(0xFF); ms.WriteByte(m); continue; }
            if (i + 2 > b.Length) return null;
            int len = (b[i] << 8) | b[i + 1];
            // The length includes its own two bytes, so below 2 is invalid.
            if (len < 2 || i + len > b.Length) return null;
            // segStart points back at the 0xFF and marker byte so the copy keeps them.
            int segStart = i - 2, next = i + len;
            // C4, C8 and CC are DHT, JPG and DAC, not frame headers.
            bool isSof = m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC;
            if (isSof)
            {
                if (len < 7) return null;
                // The SOF payload is precision (1 byte), then height and width, each big-endian
                // 16-bit.
                h = (b[i + 3] << 8) | b[i + 4];
                w = (b[i + 5] << 8) | b[i + 6];
                found = true;
            }
            // APP1 (EXIF/XMP), APP3-APP13, APP15 and COM segments are not copied.
            if (m is not 0xE1 and not (>= 0xE3 and <= 0xED) and not 0xEF and not 0xFE)
                ms.Write(b, segStart, next - segStart);
            i = next;
            if (m == 0xDA)
            {
                // SOS: copy the entropy data through the first EOI.
                int eoi = FindEoi(b, i);
                // Scan data without a prior SOF gives no dimensions, so the image is refused.
                if (eoi < 0 || !found) return null;
                // The length covers the EOI marker's two bytes; anything after it is not copied.
                ms.Write(b, i, eoi - i + 2);
                return (ms.ToArray(), w, h);
            }
        }
        return found ? (ms.ToArray(), w, h) : null;
    }

    private static int FindEoi(byte[] b, int from)
    {
        // Searches forward; scan data stuffs 0xFF with 0x00, so the first 0xFFD9 pair ends the image.
        for (int j = from; j + 1 < b.Length; j++)
            if (b[j] == 0xFF && b[j + 1] == 0xD9) return j;
        return -1;
    }

    // Text, EXIF and time chunks are dropped outright, so their values are never
    // read; every other chunk is copied verbatim, CRC included.
    private static readonly HashSet<string> PngDrop = new(StringComparer.Ordinal)
        { "tEXt", "zTXt", "iTXt", "eXIf", "tIME" };

    private static (byte[] Bytes, int Width, int Height)? CleanPng(byte[] b)
    {
        using var ms = new MemoryStream(b.Length);
        // The signature was already checked by Sniff.
        ms.Write(b, 0, 8);
        int i = 8, w = 0, h = 0;
        bool first = true, sawIend = false;
        // 12 bytes are the length, type and CRC framing around each chunk's data.
        while (i + 12 <= b.Length)
        {
            uint len = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i));
            // long arithmetic keeps i + 12 + len from wrapping for lengths near int.MaxValue.
            if (len > int.MaxValue || i + 12 + (long)len > b.Length) return null;
            string type = Encoding.ASCII.GetString(b, i + 4, 4);
            if (first)
            {
                // IHDR must come first with a 13-byte body; width and height are its first eight
                // bytes.
                if (type != "IHDR" || len != 13) return null;
                // Values above int.MaxValue cast to negatives and are refused by the w/h check in
                // Check.
                w = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i + 8));
                h = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i + 12));
                first = false;
            }
            int total = 12 + (int)len;
            if (!PngDrop.Contains(type))
                ms.Write(b, i, total);
            i += total;
            if (type == "IEND") { sawIend = true; break; }
        }
        // Data after IEND is not copied.
        return sawIend && !first ? (ms.ToArray(), w, h) : null;
    }

    // Every sub-chunk is copied verbatim and sized; RIFF's chunk alignment
    // survives the copy because odd lengths keep their pad byte. Only the
    // metadata sub-chunks are left out.
    private static (byte[] Bytes, int Width, int Height)? CleanWebp(byte[] b)
    {
        uint riffSize = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
        // The RIFF size counts from byte 8, so the file must hold at least riffSize + 8 bytes;
        // trailing bytes are not copied.
        if ((long)riffSize + 8 > b.Length || riffSize < 12) return null;
        int end = (int)riffSize + 8;
        var chunks = new List<(string FourCc, int Off, int Len)>();
        int pos = 12;
        while (pos + 8 <= end)
        {
            string fourCc = Encoding.ASCII.GetString(b, pos, 4);
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 4));
            // An odd chunk length gains one pad byte, e.g. 13 becomes 14.
            uint padded = len + (len & 1u);
            if (pos + 8L + padded > end) return null;
            chunks.Add((fourCc, pos, 8 + (int)padded));
            pos += 8 + (int)padded;
        }
        if (chunks.Count == 0) return null;

        var (firstCc, firstOff, firstLen) = chunks[0];
        int headerAt = firstOff + 8;
        int w, h;
        switch (firstCc)
        {
            case "VP8X":
                if (firstLen < 18) return null;
                // VP8X stores width-1 and height-1 as 24-bit little-endian values after four
                // flag/reserved bytes.
                w = 1 + (b[headerAt + 4] | (b[headerAt + 5] << 8) | (b[headerAt + 6] << 16));
                h = 1 + (b[headerAt + 7] | (b[headerAt + 8] << 8) | (b[headerAt + 9] << 16));
                break;
            case "VP8 ":
                // Lossy: start code 9D 01 2A before the dimensions.
                if (firstLen < 18 || b[headerAt + 3] != 0x9D || b[headerAt + 4] != 0x01 || b[headerAt + 5] != 0x2A) return null;
                // The low 14 bits are the size; the top two bits are scale and are masked off.
                w = (b[headerAt + 6] | (b[headerAt + 7] << 8)) & 0x3FFF;
                h = (b[headerAt + 8] | (b[headerAt + 9] << 8)) & 0x3FFF;
                break;
            case "VP8L":
                // 0x2F is the VP8L signature byte.
                if (firstLen < 13 || b[headerAt] != 0x2F) return null;
                uint bits = (uint)(b[headerAt + 1] | (b[headerAt + 2] << 8) | (b[headerAt + 3] << 16) | (b[headerAt + 4] << 24));
                // Width-1 and height-1 are packed as two 14-bit fields, so at most 16384 each.
                w = 1 + (int)(bits & 0x3FFF);
                h = 1 + (int)((bits >> 14) & 0x3FFF);
                break;
            default:
                // Any other first chunk is not a menu image.
                return null;
        }

        using var ms = new MemoryStream(b.Length);
        ms.Write("RIFF"u8);
        // Size placeholder, filled in once the final length is known.
        ms.Write(new byte[] { 0, 0, 0, 0 });
        ms.Write("WEBP"u8);
        foreach (var (fourCc, off, chunkLen) in chunks)
        {
            if (fourCc is "EXIF" or "XMP ") continue; // metadata, as with the others
            if (fourCc == "VP8X")
            {
                // Copy, then drop the EXIF and XMP presence flags.
                var vp8x = b.AsSpan(off, chunkLen).ToArray();
                // Byte 8 is the first payload byte after the 8-byte chunk header; bits 2 and 3 are
                // the EXIF and XMP flags.
                vp8x[8] &= unchecked((byte)~0b0000_1100);
                ms.Write(vp8x);
            }
            else
            {
                ms.Write(b, off, chunkLen);
            }
        }
        var outBytes = ms.ToArray();
        // Dropped chunks shrink the file, so the RIFF size is recomputed from the output.
        BinaryPrimitives.WriteUInt32LittleEndian(outBytes.AsSpan(4), (uint)(outBytes.Length - 8));
        return (outBytes, w, h);
    }
}
