using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Vergi/TC kimlik numarası denetimi. Yalnız *biçim + kontrol hanesi*; varlık araması yok.</summary>
public static class TaxIdValidator
{
    public static TaxIdCheck Check(string taxId)
    {
        // A null taxId is treated as empty, and surrounding spaces are dropped before the length
        // and digit checks.
        var v = (taxId ?? string.Empty).Trim();
        if (v.Length == 0) return TaxIdCheck.Empty;
        // The check is ASCII-only, so other Unicode digits count as NotDigits and every character
        // reaches the checksum as 0–9.
        if (!v.All(char.IsAsciiDigit)) return TaxIdCheck.NotDigits;
        // Eleven digits are checked as a TCKN and ten as a VKN; any other length is rejected
        // before a checksum is tried.
        return v.Length switch
        {
            11 => IsValidTckn(v) ? TaxIdCheck.Ok : TaxIdCheck.ChecksumFailed,
            10 => IsValidVkn(v) ? TaxIdCheck.Ok : TaxIdCheck.ChecksumFailed,
            _ => TaxIdCheck.InvalidLength,
        };
    }

    public static bool IsValid(string taxId) => Check(taxId) == TaxIdCheck.Ok;

    /// <summary>TCKN: 11 hane, ilk hane 0 olamaz; 10. hane = ((1+3+5+7+9 hanelerinin toplamı)×7 −
    /// (2+4+6+8 hanelerinin toplamı)) mod 10; 11. hane = ilk 10 hanenin toplamı mod 10.</summary>
    public static bool IsValidTckn(string tckn)
    {
        if (tckn.Length != 11 || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0') return false;
        var d = tckn.Select(c => c - '0').ToArray();
        var odd = d[0] + d[2] + d[4] + d[6] + d[8];   // 1,3,5,7,9. haneler (1 tabanlı)
        var even = d[1] + d[3] + d[5] + d[7];          // 2,4,6,8. haneler
        // C# % keeps the sign of a negative operand, so adding 10 and taking mod 10 again keeps
        // c10 in 0–9. For example, odd=5, even=40 gives -5, which becomes 5.
        var c10 = (((odd * 7 - even) % 10) + 10) % 10;
        var c11 = d.Take(10).Sum() % 10;
        return d[9] == c10 && d[10] == c11;
    }

    /// <summary>VKN: 10 hane; her hane (hane + (10 − konum numarası)) mod 10, ağırlık 2^(10 − konum),
    /// çarpım mod 9; 0 ise 9. Tüm sonuçlar toplanır; kontrol hanesi ((10 − toplam mod 10) mod 10).
    /// Konumlar 1 tabanlı (ilk hane = 1).</summary>
    public static bool IsValidVkn(string vkn)
    {
        if (vkn.Length != 10 || !vkn.All(char.IsAsciiDigit)) return false;
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var konum = i + 1;
            // Each digit is shifted by 10 − position, wrapping mod 10. With position 1 and digit
            // 3, this gives (3+9)%10 = 2.
            var server = ((vkn[i] - '0' + (10 - konum)) % 10 + 10) % 10;
            // A shifted value of 0 adds nothing, so the carp==0 → 9 rule below never applies to
            // it.
            if (server == 0) continue;
            // The long shift keeps 2^(10−position) exact; the weights run from 512 at position 1
            // down to 2 at position 9.
            var carp = server * (1L << (10 - konum)) % 9;
            toplam += (int)(carp == 0 ? 9 : carp);
        }
        // The check digit is (10 − sum mod 10) mod 10, so a sum ending in 0 expects 0 rather than
        // 10.
        return vkn[9] - '0' == (10 - toplam % 10) % 10;
    }

    /// <summary>e‑arşiv/e‑fatura ALICISI için: tür <see cref="FiscalDocumentType.Receipt"/> ise her şey
    /// şartsız geçer (null); değilse önce alıcı kimliği biçimi, sonra ad (≥ 2 karakter), sonra — varsa —
    /// e‑posta biçimi (basit '@' + uzunluk denetimi). Dönen hata mesajı UI'da gösterilir.</summary>
    public static string? ValidateBuyer(FiscalDocumentType type, string? taxId, string? name, string? email)
    {
        // Receipts need no buyer details, so every buyer field is accepted without checking.
        if (type == FiscalDocumentType.Receipt) return null;
        var check = Check(taxId);
        if (check != TaxIdCheck.Ok)
            return check switch
            {
                TaxIdCheck.Empty => Desktop.Resources.Strings.Doc_TaxIdRequired,
                TaxIdCheck.NotDigits => Desktop.Resources.Strings.Doc_TaxIdDigits,
                TaxIdCheck.InvalidLength => Desktop.Resources.Strings.Doc_TaxIdLength,
                _ => Desktop.Resources.Strings.Doc_TaxIdChecksum,
            };
        // Only the first failing rule is reported, in the order tax id, then name, then e-mail.
        // The name length is counted after trimming.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length < 2) return Desktop.Resources.Strings.Doc_BuyerNameRequired;
        // The e-mail is optional and is checked only when one is given.
        if (!string.IsNullOrWhiteSpace(email) && (!email.Contains('@') || email.Trim().Length < 5))
            return Desktop.Resources.Strings.Doc_EmailInvalid;
        return null;
    }
}
