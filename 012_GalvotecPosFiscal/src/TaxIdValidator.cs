/*
 * Checks the format of tax identifiers by length. Eleven characters go to the TCKN check, ten to
 * the VKN check, and null or any other length fails. Both checks require ASCII digits only and
 * compare computed check digits against the final position or positions.
 */
namespace Galvotec.Pos.Fiscal;

/// <summary>Vergi kimlik numarası biçim denetimi.</summary>
public static class TaxIdValidator
{
    /// <summary>11 haneli TCKN ya da 10 haneli VKN biçimini denetler.</summary>
    public static bool IsValid(string? taxId)
        => taxId switch
        {
            { Length: 11 } => IsValidTckn(taxId),
            { Length: 10 } => IsValidVkn(taxId),
            _ => false,
        };

    public static bool IsValidTckn(string tckn)
    {
        if (tckn.Length != 11 || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0')
            return false;

        var n = tckn.Select(c => c - '0').ToArray();
        var oddSum = n[0] + n[2] + n[4] + n[6] + n[8];
        var evenSum = n[1] + n[3] + n[5] + n[7];
        // Adding 10 before the second modulo keeps the result non-negative, because % in C# can
        // return a negative value.
        var tenth = ((oddSum * 7 - evenSum) % 10 + 10) % 10;
        var eleventh = n.Take(10).Sum() % 10;
        return n[9] == tenth && n[10] == eleventh;
    }

    public static bool IsValidVkn(string vkn)
    {
        if (vkn.Length != 10 || !vkn.All(char.IsAsciiDigit))
            return false;

        var digits = vkn.Select(c => c - '0').ToArray();
        int total = 0;
        for (int i = 0; i < 9; i++)
        {
            // Each digit is shifted by 9 - i, then weighted by 2^(9 - i) modulo 9, with a result
            // of 0 counted as 9. Shifted digits of 0 add nothing to the total.
            var t = (digits[i] + (9 - i)) % 10;
            if (t != 0)
            {
                var scaled = (int)(t * (long)Math.Pow(2, 9 - i) % 9);
                total += scaled == 0 ? 9 : scaled;
            }
        }
        // The check digit is the amount that raises the total to the next multiple of ten.
        var check = (10 - total % 10) % 10;
        return digits[9] == check;
    }
}
