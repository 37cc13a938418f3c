using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>
/// Lisanslı parmak izi ile güncel parmak izinin bileşen bazlı eşleştirmesi.
/// </summary>
public static class FingerprintMatcher
{
    /// <summary>
    /// <paramref name="licensed" /> ile <paramref name="current" /> arasında eşleşen bileşen hash'lerini
    /// sayar. Eksik anahtarlar eşleşmez. Exception fırlatmaz.
    /// </summary>
    /// <param name="licensed">Lisansta kayıtlı parmak izi sözlüğü.</param>
    /// <param name="current">Bu makinede hesaplanan parmak izi.</param>
    /// <param name="minMatch">En az bu sayıda <b>kalıcı</b> bileşen eşleşmelidir (varsayılan 3).</param>
    public static FingerprintMatch Match(
        IReadOnlyDictionary<string, string> licensed,
        IReadOnlyDictionary<string, string> current,
        int minMatch)
    {
        var matched = 0;
        var mismatched = new List<string>();

        // Only licensed keys are walked; extra keys on the current machine neither help nor hurt.
        foreach (var (name, licensedHash) in licensed)
        {
            if (current.TryGetValue(name, out var currentHash) && ConstantTimeEquals(licensedHash, currentHash))
            {
                matched++;
                continue;
            }

            mismatched.Add(name);
        }

        // The threshold is kept between 1 and the licensed key count, e.g. minMatch 3 with 2
        // licensed keys becomes 2, and minMatch 0 becomes 1.
        var required = Math.Clamp(minMatch, 1, Math.Max(1, licensed.Count));
        // Mismatched lists both changed and absent components, in the licensed dictionary's order.
        return new FingerprintMatch(matched, required, licensed.Count, mismatched);
    }

    /// <summary>
    /// ASCII encoding suits Base64Url hash text; the length check comes first because
    /// FixedTimeEquals returns false on unequal lengths anyway.
    /// </summary>
    private static bool ConstantTimeEquals(string left, string right)
    {
        // uzunluklar farklıysa doğrudan false; eşitse sabit zamanlı karşılaştırma
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        return leftBytes.Length == rightBytes.Length
               && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}

/// <summary>
/// Parmak izi eşleşme sonucu.
/// </summary>
/// <param name="Matched">Eşleşen kalıcı bileşen sayısı (yalnızca lisanslı kopyada var olanlar sayılır).</param>
/// <param name="Required">
/// Eşik (<c>Math.Clamp(minMatch, 1, Math.Max(1, LicensedCount))</c>).
/// </param>
/// <param name="LicensedCount">Lisanslı parmak izinin anahtar sayısı (payda).</param>
/// <param name="Mismatched">Eşleşmeyen / eksik anahtar adları (tanı).</param>
public sealed record FingerprintMatch(
    int Matched,
    int Required,
    int LicensedCount,
    IReadOnlyList<string> Mismatched)
{
    /// <summary>
    /// Eşleşme kararı.
    /// </summary>
    /// <remarks>
    /// <c>LicensedCount &gt;= 2</c> şartı, tek bileşenli bir parmak izinin 1/1 ile eşleşmesini engeller.
    /// </remarks>
    public bool IsMatch => LicensedCount >= 2 && Matched >= Required;
}
