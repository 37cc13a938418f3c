namespace Galvotec.Pos.Data.Security;

/// <summary>
/// Alan şifreleme: şifreli sütunların yazılıp okunması ve eşitlik aramaları için anahtarlı özet.
/// </summary>
public interface IFieldProtector
{
    string Protect(string plaintext);
    string Unprotect(string stored);
    string LookupHash(string normalizedValue);
}
