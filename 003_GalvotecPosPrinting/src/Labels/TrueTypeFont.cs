/*
 * Parses a TrueType font held in a byte array into per-glyph outlines, advance widths, a
 * Unicode-to-glyph map and kerning pairs. The constructor reads the table directory, then head,
 * maxp, hhea, hmtx and loca into arrays, builds the code-point map from the best-ranked cmap
 * subtable, and reads kern if present. Every read goes through bounds-checked helpers that throw
 * InvalidDataException when an offset leaves the file. Outlines are decoded lazily by Glyph under
 * a lock and cached, including empty fallbacks. TryLoad wraps construction and returns null with a
 * message instead of throwing for the listed exception types.
 */
namespace Galvotec.Pos.Printing.Labels;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// TrueType yazı tipi okuyucu: glif dış hatları, ilerleme genişlikleri ve kerning çiftleri okunur.
/// </summary>
/// <remarks>
/// Yalnız TrueType (glyf) biçimi desteklenir; CFF tabanlı yazı tipleri desteklenmez.
/// </remarks>
public sealed class TrueTypeFont
{
    /// <summary>
    /// Upper bound for code points taken from cmap format 12 groups: groups starting above it are
    /// skipped, and longer groups are cut off at it.
    /// </summary>
    private const int MaxCodePoint = 0x2FFFF;
    /// <summary>cmap haritasının üst sınırı (bozuk biçim 12 tablolarına karşı).</summary>
    private const int MaxMappings = 200_000;
    /// <summary>
    /// Caps both the parts read from one composite glyph and the kern subtables read.
    /// </summary>
    private const int MaxComponents = 64;
    /// <summary>
    /// A simple glyph with more points than this throws, and Glyph turns that into an empty
    /// outline.
    /// </summary>
    private const int MaxPoints = 20_000;
    private readonly byte[] _data;
    /// <summary>
    /// Start of the glyf table; the entries in _loca are relative to it.
    /// </summary>
    private readonly int _glyf;
    /// <summary>
    /// Holds numGlyphs + 1 byte offsets, so glyph i spans from _loca[i] up to _loca[i + 1].
    /// </summary>
    private readonly int[] _loca;
    private readonly ushort[] _advance;
    private readonly Dictionary<int, int> _cmap = new();
    /// <summary>
    /// The key packs the left glyph into the upper 16 bits and the right glyph into the lower 16.
    /// </summary>
    private readonly Dictionary<uint, short> _kern = new();
    /// <summary>
    /// Read and written only while _gate is held.
    /// </summary>
    private readonly Dictionary<int, GlyphOutline> _cache = new();
    private readonly object _gate = new();

    private TrueTypeFont(byte[] data, string name)
    {
        _data = data;
        Name = name;
        // Tables whose offset or length runs past the file are left out of the directory, so
        // Table() reports them as missing.
        Dictionary<string, int> tables = ReadTableDirectory(data);
        int Table(string tag)
        {
            return tables.TryGetValue(tag, out int offset)
                ? offset
                : throw new InvalidDataException($"Yazı tipinde '{tag}' tablosu yok ({name}).");
        }

        int head = Table("head");
        UnitsPerEm = U16(head + 18);
        if (UnitsPerEm is < 16 or > 16384)
        {
            throw new InvalidDataException("Yazı tipi birimi geçersiz.");
        }

        // A value of 1 selects 32-bit loca entries; any other value selects 16-bit entries that
        // store half the offset.
        bool longLocAuto = S16(head + 50) == 1;
        ushort numGlyphs = U16(Table("maxp") + 4);
        int hhea = Table("hhea");
        Ascender = S16(hhea + 4);
        Descender = S16(hhea + 6);
        // Clamped to the glyph count so the hmtx loop never reads more long metrics than there are
        // glyphs.
        ushort longMetrics = Math.Min(U16(hhea + 34), numGlyphs);

        int hmtx = Table("hmtx");
        _advance = new ushort[numGlyphs];
        ushort last = 0;
        // Glyphs after the long metrics reuse the last long advance: with 5 glyphs and 3 long
        // metrics, glyphs 3 and 4 get the advance of glyph 2; with 0 long metrics every advance is
        // 0.
        for (int i = 0; i < numGlyphs; i++)
        {
            if (i < longMetrics)
            {
                last = U16(hmtx + (i * 4));
            }
            _advance[i] = last;
        }

        int loca = Table("loca");
        _loca = new int[numGlyphs + 1];
        for (int i = 0; i <= numGlyphs; i++)
        {
            // Long entries are clamped so the cast to int cannot turn negative; a short entry of
            // 0x1234 gives byte offset 0x2468.
            _loca[i] = longLocAuto ? (int)Math.Min(U32(loca + (i * 4)), int.MaxValue) : U16(loca + (i * 2)) * 2;
        }

        _glyf = Table("glyf");
        // Runs after numGlyphs is known, because mappings to glyph ids at or above it are dropped.
        ReadCmap(Table("cmap"), numGlyphs);
        // A damaged kern table does not fail the load; clearing removes any pairs that were stored
        // before the error.
        if (tables.TryGetValue("kern", out int kern))
        {
            try
            {
                ReadKern(kern);
            }
            catch (InvalidDataException)
            {
                // kern isteğe bağlıdır; bozuksa atlanır.
                _kern.Clear();
            }
        }
    }

    public string Name { get; }
    public int UnitsPerEm { get; }
    public int Ascender { get; }
    public int Descender { get; }

    /// <summary>
    /// Both Load overloads let parse and IO errors propagate; the TryLoad overloads return null
    /// instead.
    /// </summary>
    public static TrueTypeFont Load(string path) => new(File.ReadAllBytes(path), Path.GetFileName(path));

    public static TrueTypeFont Load(byte[] data, string name) => new(data, name);

    /// <summary>Bozuk ya da desteklenmeyen dosyada <c>null</c> ve <paramref name="error"/> döner (geri düşüş için).</summary>
    public static TrueTypeFont? TryLoad(byte[] data, string name, out string? error)
    {
        // Only the listed exception types become an error message, which carries just the name;
        // any other exception propagates.
        try
        {
            error = null;
            return new TrueTypeFont(data, name);
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or OverflowException or OutOfMemoryException)
        {
            error = $"Yazı tipi okunamadı ({name}).";
            return null;
        }
    }

    /// <summary>
    /// File access errors are handled here, while parse errors are handled by the byte-array
    /// overload.
    /// </summary>
    public static TrueTypeFont? TryLoad(string path, out string? error)
    {
        try
        {
            return TryLoad(File.ReadAllBytes(path), Path.GetFileName(path), out error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = $"Yazı tipi okunamadı ({Path.GetFileName(path)}).";
            return null;
        }
    }

    /// <summary>
    /// Unmapped code points return glyph 0, which HasGlyph treats as absent.
    /// </summary>
    public int GlyphIndex(int codePoint) => _cmap.TryGetValue(codePoint, out int g) ? g : 0;

    public bool HasGlyph(int codePoint) => GlyphIndex(codePoint) != 0;

    /// <summary>Soldaki, sağdaki glif çifti yatay ayar birimi.</summary>
    public int Kerning(int leftGlyph, int rightGlyph)
        => _kern.TryGetValue(((uint)leftGlyph << 16) | (uint)rightGlyph, out short v) ? v : 0;

    /// <summary>
    /// The whole lookup runs under the lock, so two callers never decode the same glyph at once; a
    /// failed decode is cached as an empty outline that keeps the advance when the index is valid,
    /// so it is not retried.
    /// </summary>
    public GlyphOutline Glyph(int glyphIndex)
    {
        lock (_gate)
        {
            if (_cache.TryGetValue(glyphIndex, out GlyphOutline cached))
            {
                return cached;
            }

            GlyphOutline outline;
            try
            {
                outline = ReadGlyph(glyphIndex, 0);
            }
            catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or OverflowException)
            {
                // Tablo sınırları zaten korunur; bunlar yine de yazdırma yolunda çıkmaz.
                outline = new GlyphOutline(Array.Empty<GlyphPoint[]>(),
                    glyphIndex >= 0 && glyphIndex < _advance.Length ? _advance[glyphIndex] : 0, 0, 0, 0, 0);
            }

            _cache[glyphIndex] = outline;
            return outline;
        }
    }

    /// <summary>
    /// Needs the 12-byte header; each 16-byte record holds tag, checksum, offset and length, and a
    /// repeated tag keeps the last valid record.
    /// </summary>
    private static Dictionary<string, int> ReadTableDirectory(byte[] d)
    {
        if (d.Length < 12)
        {
            throw new InvalidDataException("Yazı tipi dosyası bozuk.");
        }

        uint sfnt = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0));
        // Accepts the 0x00010000 and 'true' sfnt versions only; any other value is rejected before
        // tables are read.
        if (sfnt is not (0x00010000u or 0x74727565u)) // true ya da 1.0
        {
            throw new InvalidDataException("Yalnız TrueType (glyf) yazı tipleri desteklenir.");
        }

        ushort tables = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(4));
        // Computed in long so a large table count cannot overflow the bound check.
        if (12L + ((long)tables * 16) > d.Length)
        {
            throw new InvalidDataException("Yazı tipi tablo dizini bozuk.");
        }

        Dictionary<string, int> map = new(StringComparer.Ordinal);
        for (int i = 0; i < tables; i++)
        {
            int o = 12 + (i * 16);
            string tag = Encoding.ASCII.GetString(d, o, 4);
            uint offset = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o + 8));
            uint length = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o + 12));
            if (offset <= (uint)d.Length && length <= (uint)(d.Length - offset))
            {
                map[tag] = (int)offset;
            }
        }

        return map;
    }

    /// <summary>
    /// Ranks subtables as platform 3 encoding 10 format 12 (4), platform 0 encoding 4 or 6 format
    /// 12 (3), platform 3 encoding 1 format 4 (2), platform 0 format 4 (1); unranked ones stay at
    /// -1 and never win, and with strict &gt; the first of equal rank is kept.
    /// </summary>
    private void ReadCmap(int cmap, int numGlyphs)
    {
        ushort n = U16(cmap + 2);
        int bestTable = -1;
        int bestRank = -1;
        for (int i = 0; i < n; i++)
        {
            int e = cmap + 4 + (i * 8);
            ushort platform = U16(e);
            ushort encoding = U16(e + 2);
            uint offset = U32(e + 4);
            // Skips offsets that would overflow int when added to the cmap start.
            if (offset > int.MaxValue - cmap)
            {
                continue;
            }

            int sub = cmap + (int)offset;
            if (!InRange(sub, 2))
            {
                continue;
            }

            ushort format = U16(sub);
            int rank = platform switch
            {
                3 when encoding == 10 && format == 12 => 4,
                0 when encoding is 4 or 6 && format == 12 => 3,
                3 when encoding == 1 && format == 4 => 2,
                0 when format == 4 => 1,
                _ => -1,
            };
            if (rank > bestRank)
            {
                bestRank = rank;
                bestTable = sub;
            }
        }

        if (bestTable < 0)
        {
            throw new InvalidDataException($"Yazı tipinde Unicode karakter tablosu yok ({Name}).");
        }

        // The else branch can only be format 4, since only formats 12 and 4 reach a rank above -1.
        if (U16(bestTable) == 12)
        {
            uint groups = U32(bestTable + 12);
            // A coarse limit from the bytes remaining; each group is still read through the
            // checked U32 helper.
            if (groups > (uint)(_data.Length - bestTable) / 12)
            {
                throw new InvalidDataException("cmap biçim 12 grup sayısı bozuk.");
            }

            // Biçim 12 tek gruba 0x110000 kod noktası yazabilir; toplam sayı sınırlanır.
            for (int i = 0; i < groups && _cmap.Count < MaxMappings; i++)
            {
                // Groups start 16 bytes into the subtable, each 12 bytes: first code point, last
                // code point, first glyph.
                int g = bestTable + 16 + (i * 12);
                uint first = U32(g);
                uint last = U32(g + 4);
                uint glyph = U32(g + 8);
                if (first > last || first > MaxCodePoint)
                {
                    continue; // Üst sınırı aşan grup haritayı yalnız şişirirdi.
                }

                last = Math.Min(last, MaxCodePoint);
                for (uint cp = first; cp <= last && _cmap.Count < MaxMappings; cp++)
                {
                    // Glyph ids run consecutively: first 0x41 with glyph 10 maps 0x43 to 12; ids
                    // at or above numGlyphs are not stored.
                    uint gid = glyph + (cp - first);
                    if (gid < numGlyphs)
                    {
                        _cmap[(int)cp] = (int)gid;
                    }
                }
            }
        }
        else
        {
            // The stored value is twice the segment count, so each array is segCount bytes long
            // and the loop runs segCount / 2 times; with 8, four segments give arrays at +14, +24,
            // +32 and +40, skipping the 2-byte pad before the start codes.
            ushort segCount = U16(bestTable + 6);
            int end = bestTable + 14;
            int start = end + segCount + 2;
            int delta = start + segCount;
            int rangeOffset = delta + segCount;
            Check(rangeOffset, segCount);
            for (int s = 0; s < segCount / 2 && _cmap.Count < MaxMappings; s++)
            {
                int endCode = U16(end + (s * 2));
                int startCode = U16(start + (s * 2));
                if (startCode > endCode)
                {
                    continue;
                }

                short idDelta = S16(delta + (s * 2));
                int rangeOff = rangeOffset + (s * 2);
                int idx = U16(rangeOff);
                for (int cp = startCode; cp <= endCode && _cmap.Count < MaxMappings; cp++)
                {
                    // Code point 0xFFFF ends the segment, so it is never mapped.
                    if (cp == 0xFFFF)
                    {
                        break;
                    }

                    int glyph;
                    if (idx == 0)
                    {
                        // A zero range offset means glyph = code point + delta modulo 65536: code
                        // point 0x41 with delta -29 gives 36.
                        glyph = (cp + idDelta) & 0xFFFF;
                    }
                    else
                    {
                        // A nonzero range offset counts from the address of that range offset word
                        // itself, two bytes per code point; entries outside the file are skipped.
                        int at = rangeOff + idx + ((cp - startCode) * 2);
                        if (!InRange(at, 2))
                        {
                            continue;
                        }

                        glyph = U16(at);
                        if (glyph != 0)
                        {
                            glyph = (glyph + idDelta) & 0xFFFF;
                        }
                    }

                    // Glyph 0 and out-of-range ids are not stored, so GlyphIndex returns 0 for
                    // them.
                    if (glyph != 0 && glyph < numGlyphs)
                    {
                        _cmap[cp] = glyph;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads only version 0 kern tables; a later subtable overwrites an earlier value for the same
    /// pair.
    /// </summary>
    private void ReadKern(int kern)
    {
        if (U16(kern) != 0)
        {
            return;
        }

        // Caps the subtable count at MaxComponents.
        int tables = Math.Min((int)U16(kern + 2), MaxComponents);
        int pos = kern + 4;
        for (int t = 0; t < tables; t++)
        {
            ushort length = U16(pos + 2);
            ushort coverage = U16(pos + 4);
            // A declared length under 6 cannot hold a subtable header, and reading stops.
            if (length < 6)
            {
                return;
            }

            // Takes only format 0 subtables (high byte of coverage zero) with the horizontal bit
            // set.
            if ((coverage >> 8) == 0 && (coverage & 0x0001) == 0x0001)
            {
                ushort pairs = U16(pos + 6);
                // Pairs start 14 bytes in, after the pair count and three search fields, 6 bytes
                // each (left, right, value); the check confirms the whole array fits before the
                // loop.
                Check(pos + 14, pairs * 6);
                for (int i = 0; i < pairs; i++)
                {
                    int p = pos + 14 + (i * 6);
                    _kern[((uint)U16(p) << 16) | U16(p + 2)] = S16(p + 4);
                }
            }

            // Moves by the declared length, not by the size of the pair array.
            pos += length;
        }
    }

    /// <summary>
    /// Returns an empty outline with the advance for an index outside loca, nesting deeper than 8,
    /// or a glyph with no data such as a space whose two loca entries are equal.
    /// </summary>
    private GlyphOutline ReadGlyph(int index, int depth)
    {
        ushort advance = index >= 0 && index < _advance.Length ? _advance[index] : (ushort)0;
        if (index < 0 || index + 1 >= _loca.Length || depth > 8)
        {
            return new GlyphOutline(Array.Empty<GlyphPoint[]>(), advance, 0, 0, 0, 0);
        }

        int start = _loca[index];
        if (_loca[index + 1] <= start || start > int.MaxValue - _glyf)
        {
            return new GlyphOutline(Array.Empty<GlyphPoint[]>(), advance, 0, 0, 0, 0);
        }

        int g = _glyf + start;
        // The 10-byte header holds the contour count and the xmin, ymin, xmax, ymax bounds.
        Check(g, 10);
        short contourCount = S16(g);
        short xmin = S16(g + 2);
        short ymin = S16(g + 4);
        short xmax = S16(g + 6);
        short ymax = S16(g + 8);

        // A non-negative count is a simple glyph; a negative count is a composite.
        if (contourCount >= 0)
        {
            return new GlyphOutline(ReadSimple(g, contourCount), advance, xmin, ymin, xmax, ymax);
        }

        // Bileşik glif: parçalar ana glifin eşlenmiş hatları.
        List<GlyphPoint[]> contours = new();
        // Each component starts with flags and a glyph index, then offsets as 16-bit words when
        // bit 0x0001 is set, else as signed bytes.
        int args = g + 10;
        for (int part = 0; part < MaxComponents; part++)
        {
            ushort flags = U16(args);
            ushort glyph = U16(args + 2);
            args += 4;
            float dx;
            float dy;
            if ((flags & 0x0001) != 0)
            {
                dx = S16(args);
                dy = S16(args + 2);
                args += 4;
            }
            else
            {
                dx = (sbyte)B(args);
                dy = (sbyte)B(args + 1);
                args += 2;
            }

            float a = 1;
            float b = 0;
            float c = 0;
            float d = 1;
            // Bit 0x0008 gives one scale, 0x0040 separate x and y scales, 0x0080 a full 2x2
            // matrix; with no bit set the transform stays identity.
            if ((flags & 0x0008) != 0)
            {
                a = d = F2Dot14(args);
                args += 2;
            }
            else if ((flags & 0x0040) != 0)
            {
                a = F2Dot14(args);
                d = F2Dot14(args + 2);
                args += 4;
            }
            else if ((flags & 0x0080) != 0)
            {
                a = F2Dot14(args);
                b = F2Dot14(args + 2);
                c = F2Dot14(args + 4);
                d = F2Dot14(args + 6);
                args += 8;
            }

            // Çakışan nokta sayıları (ARGS_ARE_XY_VALUES bitinin yokluğu) konum vermez.
            if ((flags & 0x0002) == 0)
            {
                // Point-matching components are placed at offset zero.
                dx = dy = 0;
            }

            // Each component is read directly, bypassing the cache, and each point is mapped to
            // (a·x + c·y + dx, b·x + d·y + dy); an exception in any component reaches Glyph and
            // empties the whole composite.
            foreach (GlyphPoint[] contour in ReadGlyph(glyph, depth + 1).Contours)
            {
                contours.Add(contour.Select(pt => new GlyphPoint(
                    (pt.X * a) + (pt.Y * c) + dx,
                    (pt.X * b) + (pt.Y * d) + dy,
                    pt.OnCurve)).ToArray());
            }

            // The loop also stops after MaxComponents parts even if the bit is still set.
            if ((flags & 0x0020) == 0)
            {
                break; // MORE_COMPONENTS yok.
            }
        }

        return new GlyphOutline(contours, advance, xmin, ymin, xmax, ymax);
    }

    /// <summary>
    /// Decodes flags, then x deltas, then y deltas, then splits the points into contours at the end
    /// indices.
    /// </summary>
    private List<GlyphPoint[]> ReadSimple(int g, int contourCount)
    {
        int[] ends = new int[contourCount];
        for (int i = 0; i < contourCount; i++)
        {
            ends[i] = U16(g + 10 + (i * 2));
        }

        // The point count comes from the last end index: ends {3, 7} give 8 points.
        int n = contourCount == 0 ? 0 : ends[^1] + 1;
        if (n > MaxPoints)
        {
            throw new InvalidDataException("Glif çok büyük.");
        }

        int pos = g + 10 + (contourCount * 2);
        ushort instructionLength = U16(pos);
        pos += 2 + instructionLength; // talimatlar (hinting) çizimde kullanılmaz.

        // A flag with bit 0x08 is followed by a count byte that repeats it that many extra times,
        // so a flag followed by 3 covers 4 points, cut off at n.
        byte[] flags = new byte[n];
        for (int i = 0; i < n;)
        {
            byte f = B(pos++);
            flags[i++] = f;
            if ((f & 0x08) != 0)
            {
                byte repeat = B(pos++);
                for (int r = 0; r < repeat && i < n; r++)
                {
                    flags[i++] = f;
                }
            }
        }

        // Coordinates accumulate from 0: bit 0x02 reads a one-byte delta made positive by 0x10;
        // without 0x02, bit 0x10 keeps the previous x, otherwise a signed 16-bit delta is read.
        int[] px = new int[n];
        int x = 0;
        for (int i = 0; i < n; i++)
        {
            byte f = flags[i];
            if ((f & 0x02) != 0)
            {
                byte d = B(pos++);
                x += (f & 0x10) != 0 ? d : -d;
            }
            else if ((f & 0x10) == 0)
            {
                x += S16(pos);
                pos += 2;
            }

            px[i] = x;
        }

        // Same scheme for y, using bits 0x04 and 0x20.
        int[] py = new int[n];
        int y = 0;
        for (int i = 0; i < n; i++)
        {
            byte f = flags[i];
            if ((f & 0x04) != 0)
            {
                byte d = B(pos++);
                y += (f & 0x20) != 0 ? d : -d;
            }
            else if ((f & 0x20) == 0)
            {
                y += S16(pos);
                pos += 2;
            }

            py[i] = y;
        }

        List<GlyphPoint[]> contours = new(contourCount);
        int first = 0;
        foreach (int end in ends)
        {
            // End indices must ascend and stay below n, otherwise the glyph is rejected.
            if (end < first || end >= n)
            {
                throw new InvalidDataException("Glif dış hattı bozuk.");
            }

            GlyphPoint[] contour = new GlyphPoint[end - first + 1];
            for (int p = first; p <= end; p++)
            {
                contour[p - first] = new GlyphPoint(px[p], py[p], (flags[p] & 0x01) != 0);
            }

            if (contour.Length > 0)
            {
                contours.Add(contour);
            }

            first = end + 1;
        }

        return contours;
    }

    /// <summary>
    /// Compares against Length - length so offset + length cannot overflow.
    /// </summary>
    private bool InRange(int offset, int length) => offset >= 0 && length >= 0 && offset <= _data.Length - length;

    /// <summary>
    /// The InvalidDataException thrown here is caught by TryLoad, by Glyph and by the kern read in
    /// the constructor.
    /// </summary>
    private void Check(int offset, int length)
    {
        if (!InRange(offset, length))
        {
            throw new InvalidDataException("Yazı tipi okunamadı (tablo dosya dışına taşıyor).");
        }
    }

    private byte B(int o)
    {
        Check(o, 1);
        return _data[o];
    }

    private ushort U16(int o)
    {
        Check(o, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(o));
    }

    private short S16(int o)
    {
        Check(o, 2);
        return BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(o));
    }

    private uint U32(int o)
    {
        Check(o, 4);
        return BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(o));
    }

    /// <summary>
    /// Signed 16-bit value over 16384: 0x2000 is 0.5 and 0xC000 is -1.0.
    /// </summary>
    private float F2Dot14(int o) => S16(o) / 16384f;
}
