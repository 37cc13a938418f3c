using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Contracts.Pairing;

/// <summary>
/// Garson kurulum kodu: adres okteti, nonce ve sunucu sertifikasının SPKI'sinden türeyen kanıt,
/// 16 karakterlik (dörderli gruplar halinde) bir koda gömülür.
/// </summary>
public static class GarsonSetupCode
{
    /// <summary>Kanonik küme; okurken I/L->1 ve O->0 dönüştürülür.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const string QrScheme = "lokmo-garson-kurulum:v1";

    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>Nonce ve SPKI üzerinden alınan SHA-256'nın ilk 7 baytı.</summary>
    public static byte[] Check(ushort nonce, string spkiBase64)
        => SHA256.HashData(Encoding.ASCII.GetBytes($"lokmo-garson-kurulum-v1|{nonce:x4}|{spkiBase64}"))[..7];

    /// <summary>10 bayt: adres okteti + nonce(2) + kanıt(7); 80 bit = 16 karakter, her 4 karakterde bir tire.</summary>
    public static string Encode(byte addressOctet, ushort nonce, string spkiBase64)
    {
        // Layout is one address octet, two nonce bytes (big-endian), then seven check bytes,
        // giving 80 bits, which is exactly 16 five-bit characters.
        var buffer = new byte[10];
        buffer[0] = addressOctet;
        buffer[1] = (byte)(nonce >> 8);
        buffer[2] = (byte)nonce;
        Check(nonce, spkiBase64).CopyTo(buffer, 3);

        var builder = new StringBuilder(16 + 3);
        for (var character = 0; character < 16; character++)
        {
            // Character n takes bits 5n to 5n+4, read most significant first, and may span two
            // bytes. For example, character 1 uses bits 5 to 9.
            var bit = character * 5;
            var value = 0;
            for (var i = 0; i < 5; i++)
            {
                value = (value << 1) | ((buffer[(bit + i) / 8] >> (7 - (bit + i) % 8)) & 1);
            }
            // A dash goes before characters 4, 8 and 12, giving 16 characters plus 3 dashes, the
            // capacity reserved above.
            if (character > 0 && character % 4 == 0)
            {
                builder.Append('-');
            }
            builder.Append(Alphabet[value]);
        }
        return builder.ToString();
    }

    /// <summary>Girilen metni çözer; boşluk ve tire atlanır, tam 16 geçerli karakter gerekir.</summary>
    public static bool TryDecode(string? text, out byte addressOctet, out ushort nonce, out byte[] check)
    {
        addressOctet = 0;
        nonce = 0;
        check = Array.Empty<byte>();
        var values = new List<int>(16);
        foreach (var raw in (text ?? string.Empty).ToUpperInvariant())
        {
            // Look-alike letters are mapped before the lookup, so a mistyped I, L or O still
            // decodes. Lowercase input works because of the earlier uppercasing.
            var character = raw switch { 'I' or 'L' => '1', 'O' => '0', _ => raw };
            if (character is ' ' or '-')
            {
                continue;
            }

            var value = Alphabet.IndexOf(character);
            if (value < 0)
            {
                return false;
            }
            values.Add(value);
        }
        // Fewer or more than 16 symbols can't fill the 80 bits exactly, so the input is rejected
        // rather than padded or truncated.
        if (values.Count != 16)
        {
            return false;
        }

        var buffer = new byte[10];
        // This mirrors the bit packing in Encode, with bit b taken from symbol b/5 and written
        // into byte b/8.
        for (var bit = 0; bit < 80; bit++)
        {
            if (((values[bit / 5] >> (4 - bit % 5)) & 1) == 1)
            {
                buffer[bit / 8] |= (byte)(1 << (7 - bit % 8));
            }
        }
        addressOctet = buffer[0];
        nonce = (ushort)((buffer[1] << 8) | buffer[2]);
        // The check is the remaining 7 bytes and is compared against Check for the same nonce and
        // SPKI.
        check = buffer[3..];
        return true;
    }

    /// <summary>Girilen kodun bu SPKI'ye ait olup olmadığını sabit zamanlı karşılaştırmayla doğrular.</summary>
    public static bool Matches(string? text, string spkiBase64)
        => TryDecode(text, out var literal, out var nonce, out var check) &&
            CryptographicOperations.FixedTimeEquals(check, Check(nonce, spkiBase64));

    /// <summary>Nonce'un en düşük biti kodun hangi uygulama için olduğunu belirler.</summary>
    public static SetupApp AppOf(ushort nonce) => (nonce & 1) == 1 ? SetupApp.Kasa : SetupApp.Garson;

    /// <summary>Kurulum QR içeriği: şema, kod ve varsa sunucu adresi.</summary>
    public static string BuildQr(string code, string serverUrl)
        => QrScheme + "?k=" + code + (string.IsNullOrEmpty(serverUrl) ? "" : "&u=" + Uri.EscapeDataString(serverUrl));
}
