using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvotec.Pos.Delivery.Pos;

public sealed record CallerIdLine(int Line, string Number);

/// <summary>
/// Ham kart çıktısı → (hat, numara). Cihazlar farklı biçimler bastığı için isteğe bağlı özel bir desen
/// (adlandırılmış "number" ve "line" grupları) verilebilir; verilmezse aşağıdaki jenerik yol kullanılır.
/// Yok sayma deseniyle eşleşen satırlar atlanır
/// </summary>
public sealed class CallerIdLineParser {
    private readonly Regex? _pattern;
    private readonly Regex? _ignore;

    public CallerIdLineParser(string? pattern = null, string? ignorePattern = null) {
        _pattern = string.IsNullOrWhiteSpace(pattern) ? null : new(pattern, RegexOptions.CultureInvariant, RegexTimeout);
        _ignore = string.IsNullOrWhiteSpace(ignorePattern) ? null : new(ignorePattern, RegexOptions.CultureInvariant, RegexTimeout);
    }

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);

    // Jenerik yol: "L1", "LINE 2", "HAT:3" gibi hat önekleri
    private static readonly Regex LineToken = new(@"\b(?:L|LINE|HAT)\s*[:#]?\s*(?<line>\d{1,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    // Hat öneki yoksa satır başındaki tek haneli kanal numarası ("1 ...", "01 ...")
    private static readonly Regex LeadingChannel = new(@"^\s*0?(?<line>[1-9])\s", RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex SpacedNumber = new(@"\+?\d[\d \-\(\)]{5,22}\d", RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex HiddenNumber = new(@"\b(?:PRIVATE|ANONYMOUS|UNAVAILABLE|UNKNOWN|GIZLI|GİZLİ|OUT OF AREA)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// Returns null when the pattern is usable or empty, otherwise the error text to show; the
    /// regex is built only to check it.
    /// </summary>
    public static string? Validate(string? pattern, bool requireNumberGroup) {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        try {
            var rx = new Regex(pattern, RegexOptions.CultureInvariant, RegexTimeout);
            return requireNumberGroup && Array.IndexOf(rx.GetGroupNames(), "number") < 0
                ? "Desende (?<number>…) grubu olmalı."
                : null;
        } catch (ArgumentException ex) { return ex.Message; }
    }

    public CallerIdLine? Parse(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        try {
            // The ignore pattern is checked before any number parsing, so an ignored line never
            // yields a call even if it contains a number.
            if (_ignore?.IsMatch(s) == true) return null;
            return _pattern is null ? ParseGeneric(s) : ParseCustom(s);
        } catch (RegexMatchTimeoutException) { return null; } // kasıtlı desen pahalı olsa bile POS takılmaz
    }

    private CallerIdLine? ParseCustom(string t) {
        var match = _pattern!.Match(t);
        if (!match.Success) return null;
        var number = match.Groups["number"].Success ? Digits(match.Groups["number"].Value) : string.Empty;
        // A missing, non-numeric or out-of-range line group falls back to line 1, so the result
        // always has a line from 1 to 99.
        var line = match.Groups["line"].Success && int.TryParse(match.Groups["line"].Value, out var l) && l is >= 1 and <= 99 ? l : 1;
        // Eşleşip numara grubu boş kalan satır null değil boş numarayla döner:
        // çağıran "eşleşti ama numara yok" ile "hiç eşleşmedi" arasında ayrım yapabilir
        return new CallerIdLine(line, number);
    }

    private static CallerIdLine? ParseGeneric(string t) {
        var line = 1;
        var rest = t;
        if (LineToken.Match(t) is { Success: true } token) {
            line = int.Parse(token.Groups["line"].Value, CultureInfo.InvariantCulture);
            // The token is cut out of the text so that its digits are not taken as part of the
            // phone number.
            rest = t.Remove(token.Index, token.Length); // "L:01234..." → "01234..." ; numarayı kelimenin içinden okuma
        } else if (LeadingChannel.Match(t) is { Success: true } channel) {
            // The pattern allows only one digit from 1 to 9 here, so subtracting '0' gives the
            // line number directly.
            line = channel.Groups["line"].Value[0] - '0';
            rest = t[channel.Length..];
        }

        if (line is < 1 or > 99) line = 1;
        // Ayrık parçalardan yalnız rakam, '+' ve '-' içeren ve 7-15 haneli olan son parça
        var number = rest.Split(' ', '\t', ',', ';', '|')
                .Select(p => p.Trim('(', ')', '"', '\'')) // parantezli/tırnaklı numara da numara
                .Where(p => p.Length > 0 && p.All(c => char.IsAsciiDigit(c) || c is '+' or '-'))
                .Select(Digits)
                .Where(d => d.Length is >= 7 and <= 15) // E.164 üst sınırı — bundan uzun "numara" gerçek numara değil
                .LastOrDefault();
        // Boşluklu, tireli ya da parantezli yazılmış numaralar
        var spaced = SpacedNumber.Matches(rest)
                .Select(m => Digits(m.Value))
                .Where(d => d.Length is >= 7 and <= 15)
                .ToList();
        // Kısa parça, boşluklu yazılmış tam numaranın sonuysa tam numara alınır
        if (number is { Length: < 10 } part) {
            var full = spaced.LastOrDefault(d => d.Length is >= 10 and <= 13 && d.EndsWith(part, StringComparison.Ordinal));
            if (full is not null) number = full;
        }
        // The spaced match is only a fallback, used when no single part passed the digit and
        // length filter.
        number ??= spaced.LastOrDefault();
        if (number is not null) return new CallerIdLine(line, number);
        // Hiçbir numara bulunamadı: gizli numara işareti varsa boş numarayla döner
        if (!HiddenNumber.IsMatch(rest)) return null;
        // An empty number means a hidden caller was reported. A null result means the line was not
        // a call at all.
        return new CallerIdLine(line, string.Empty);
    }

    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
