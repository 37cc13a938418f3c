namespace Galvotec.Pos.Printing.Text;

/// Tablo sütunu: Width > 0 sabit karakter uzunluğu; Width == 0 esnek (kalanı paylaşır).
public sealed record TableColumn(int Width, TextAlign Align = TextAlign.Left);

public static class TextLayout
{
    /// 58mm ~32 Font A tipik sütun sayısı; gerçekte test sayfasından doğrula.
    public const int Width58mm = 32;

    /// 80mm ~42-48.
    public const int Width80mm = 48;

    /// Kelime sınırlarında sarar; genişliğe sığmayan kelime parçalara bölünür.
    /// Satır başındaki boşluklar (genişliğin yarısından azsa) korunur ve sarma genişliğinden düşülür,
    /// böylece girintili satırlar hizalı kalır.
    public static IReadOnlyList<string> Wrap(string text, int width)
    {
        // Width must be at least 1, or a word longer than the width would never shrink in the
        // split loop below.
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        var result = new List<string>();
        // Null text yields a single empty line; each newline-separated part is wrapped on its own,
        // so blank input lines stay as empty output lines.
        foreach (var raw in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            var indentLen = raw.Length - raw.TrimStart(' ').Length;
            // The indent is kept only when it is under half the width, so the recursive call
            // always gets at least half the width to wrap into; with width 32, an indent of 4
            // leaves 28 columns.
            if (indentLen > 0 && indentLen < width / 2)
            {
                var indent = new string(' ', indentLen);
                result.AddRange(Wrap(raw[indentLen..], width - indentLen).Select(l => indent + l));
                continue;
            }
            var current = string.Empty;
            foreach (var word in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var remaining = word;
                // A word longer than the width is cut into full-width pieces, and the line in
                // progress is flushed first so the pieces start on fresh lines.
                while (remaining.Length > width)
                {
                    if (current.Length > 0) { result.Add(current); current = string.Empty; }
                    result.Add(remaining[..width]);
                    remaining = remaining[width..];
                }
                if (current.Length == 0) current = remaining;
                else if (current.Length + 1 + remaining.Length <= width) current += " " + remaining;
                else { result.Add(current); current = remaining; }
            }
            // This adds even when current is empty, so a blank or all-space input line still gives
            // one empty output line.
            result.Add(current);
        }
        return result;
    }

    public static string Align(string text, int width, TextAlign align)
    {
        // Text at or over the width is cut, so the result is never longer than width; shorter Left
        // and Center text gets no trailing padding.
        if (text.Length >= width) return text[..width];
        return align switch
        {
            TextAlign.Center => new string(' ', (width - text.Length) / 2) + text,
            TextAlign.Right => text.PadLeft(width),
            _ => text
        };
    }

    /// Sol metni sarar; son satırın ardına sağ metin sığarsa aynı satıra, sığmazsa sağa hizalı
    /// kendi satırına koyar. Metinler aynı satırda çakışmaz.
    public static IReadOnlyList<string> TwoColumns(string left, string right, int width)
    {
        right ??= string.Empty;
        if (right.Length >= width)
        {
            // Sağ metin satırın tamamını kaplıyor → sol metin sarılır, sağ metin kendi satırına.
            return [.. Wrap(left, width), Align(right, width, TextAlign.Right)];
        }
        // One column is kept as a gap, so with width 32 and right "12,50" the left text gets 26
        // columns.
        var leftWidth = width - right.Length - 1;
        // Uzun sol metni çok dar bir kolona sarmak okunaksız olur; bu durumda sol metin
        // tam genişlikte sarılır, sağ değer kendi satırına konur.
        if (left.Length > leftWidth && leftWidth < Math.Max(8, width / 3))
        {
            return [.. Wrap(left, width), Align(right, width, TextAlign.Right)];
        }
        // A left width of zero happens when right is exactly width - 1 long; the left text then
        // becomes a single empty line.
        var leftLines = leftWidth >= 1 ? Wrap(left, leftWidth).ToList() : new List<string>();
        if (leftLines.Count == 0) leftLines.Add(string.Empty);
        var result = new List<string>();
        for (var i = 0; i < leftLines.Count - 1; i++) result.Add(leftLines[i]);
        var last = leftLines[^1];
        // The padding is never negative, because each wrapped left line is at most leftWidth long.
        result.Add(last + new string(' ', width - last.Length - right.Length) + right);
        return result;
    }

    public static string Separator(int width, char c = '-') => new(c, width);

    /// Etiket sığmazsa ve " (" öncesi ile sonrası ayrı ayrı sığıyorsa oradan iki satıra bölünür;
    /// olmazsa sarılır.
    public static IReadOnlyList<string> SplitLabel(string label, int width)
    {
        if (label.Length <= width) return [label];
        var cut = label.IndexOf(" (", StringComparison.Ordinal);
        // Both halves must fit: the first part ends before " (" and the second keeps the "(",
        // without the space.
        if (cut > 0 && cut <= width && label.Length - cut - 1 <= width)
            return [label[..cut], label[(cut + 1)..]];
        return Wrap(label, width);
    }

    /// Tablo satırı: sabit sütunlarda değer sütun genişliğine kırpılır; esnek sütunlar (Width 0)
    /// kalan alanı paylaşır (≥1 karakter) ve sarılır. Çok satıra sarılan sütunlar boş hücrelerle hizalı kalır.
    public static IReadOnlyList<string> Row(IReadOnlyList<TableColumn> columns,
        IReadOnlyList<string> values, int width)
    {
        if (columns.Count != values.Count) throw new ArgumentException("Sütun ve değer sayısı eşit olmalı.");
        // The fixed total counts one separating space between each pair of columns.
        var fixedTotal = columns.Where(c => c.Width > 0).Sum(c => c.Width) + Math.Max(0, columns.Count - 1);
        var flexCount = columns.Count(c => c.Width <= 0);
        // Flexible columns split what is left evenly, with any remainder unused; they still get 1
        // column when the fixed columns already fill the row, and the final cut keeps the row
        // within width.
        var flexWidth = flexCount == 0 ? 0 : Math.Max(1, (width - fixedTotal) / flexCount);
        var widths = columns.Select(c => c.Width > 0 ? c.Width : flexWidth).ToArray();

        var cellLines = new List<IReadOnlyList<string>>();
        for (var i = 0; i < columns.Count; i++)
        {
            var v = values[i] ?? string.Empty;
            cellLines.Add(columns[i].Width > 0
                ? [v.Length > widths[i] ? v[..widths[i]] : v]
                : Wrap(v, widths[i]));
        }
        // The row is as tall as its tallest cell, and shorter cells are padded with blank lines.
        var height = cellLines.Max(c => c.Count);
        var result = new List<string>(height);
        for (var line = 0; line < height; line++)
        {
            var cells = new string[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                var text = Align(line < cellLines[i].Count ? cellLines[i][line] : string.Empty, widths[i], columns[i].Align);
                cells[i] = text.PadRight(widths[i]);
            }
            var row = string.Join(' ', cells).TrimEnd();
            // The trailing space is trimmed, then the row is cut, because the fixed widths plus
            // spacing can go past width.
            result.Add(row.Length > width ? row[..width] : row);
        }
        return result;
    }
}
