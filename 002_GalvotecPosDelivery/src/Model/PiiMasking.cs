/*
 * Masks a phone number, a name and an address line for display, logs and telemetry, each time
 * returning a new string.
 */
namespace Galvotec.Pos.Delivery.Model;

/// <summary>
/// KVKK: ekran, log ve telemetride müşteri telefonu/adresi maskelenir.
/// </summary>
public static class PiiMasking
{
    public static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length < 7) return "***";
        // Normalizes to a leading 0: "+90 555 111 22 33" gives digits "905551112233", then
        // "05551112233", masked as "0555 *** ** 33".
        if (digits.StartsWith("90", StringComparison.Ordinal) && digits.Length == 12) digits = "0" + digits[2..];
        if (digits.Length == 10 && digits[0] == '5') digits = "0" + digits;
        // For the seven or more digits that reach this line, the head is always four digits.
        var head = digits[..Math.Min(4, digits.Length - 2)];
        var tail = digits[^2..];
        return $"{head} *** ** {tail}";
    }

    public static string MaskName(string first, string? last = null)
    {
        first = (first ?? string.Empty).Trim();
        last = (last ?? string.Empty).Trim();
        // With no last name given, a full name held in first is split at its last space.
        if (last.Length == 0 && first.Contains(' '))
        {
            var idx = first.LastIndexOf(' ');
            last = first[(idx + 1)..];
            first = first[..idx];
        }
        if (first.Length == 0 && last.Length == 0) return "Müşteri";
        // The last name shrinks to its initial, uppercased with Turkish rules so 'i' becomes 'İ'.
        return last.Length == 0 ? first : $"{first} {char.ToUpper(last[0], new System.Globalization.CultureInfo("tr-TR"))}.";
    }

    public static string MaskAddressLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return string.Empty;
        var chars = line.Select(c => char.IsDigit(c) ? '#' : c).ToArray();
        return new string(chars);
    }
}
