using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Toplu kupon kodu üretimi. Benzer görünen karakterler (0/O, 1/I/L)
/// alfabede yoktur, böylece dağıtılan bir kod yanlış okunmaz. Kodlar tahmin
/// edilemesin diye kriptografik rastgele sayı üreteci kullanılır.
/// </summary>
public static class CouponCodeGenerator
{
    /// <summary>
    /// 32 symbols, so each character carries 5 bits. An 8-character core has 32^8, about 1.1e12,
    /// possible values.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// <paramref name="existing"/> verilirse o kümedeki kodlarla çakışma
    /// önlenir ve üretilen kodlar o kümeye eklenir; verilmezse yalnız aynı
    /// çağrıdaki kodların çakışmaması sağlanır.
    /// </summary>
    public static IReadOnlyList<string> Generate(
        int count,
        string? prefix = null,
        int length = 8,
        ISet<string>? existing = null)
    {
        // At most 5000 codes per call; the core length must be 5–16.
        if (count is < 1 or > 5000)
        {
            throw new Common.DomainException("validation_failed");
        }

        if (length is < 5 or > 16)
        {
            throw new Common.DomainException("validation_failed");
        }

        var normalizedPrefix = PromotionCoupon.Normalize(prefix);
        // The prefix allows no '-' of its own; the only dash is the separator added below.
        if (normalizedPrefix.Length > 0
            && !normalizedPrefix.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)))
        {
            throw new Common.DomainException("validation_failed");
        }

        // Önek sınırı: önek + "-" + kod, PromotionCoupon.IsValidCode'un
        // uzunluk sınırını aşmasın.
        if (normalizedPrefix.Length > 10)
        {
            throw new Common.DomainException("validation_failed");
        }

        // If existing is given, it is used and changed directly. The ordinal default matches the
        // uppercase-only codes.
        var used = existing ?? new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(count);
        var attempts = 0;
        while (result.Count < count)
        {
            // Caps retries at 50 times count. If the code space is nearly used up, this throws
            // instead of looping forever.
            if (++attempts > count * 50)
            {
                throw new Common.DomainException("validation_failed");
            }

            var core = System.Security.Cryptography.RandomNumberGenerator.GetString(Alphabet, length);
            var candidate = normalizedPrefix.Length > 0 ? $"{normalizedPrefix}-{core}" : core;
            // Set.Add returns false for a collision, so duplicates are skipped and drawn again.
            if (used.Add(candidate))
            {
                result.Add(candidate);
            }
        }

        return result;
    }
}
