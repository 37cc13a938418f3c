namespace Galvotec.Update;

/// <summary>Dosyanın Authenticode imzası güvenilir ve yayımcısı GALVOTEC mi.</summary>
public interface IAuthenticodeVerifier
{
    bool Verify(string path, out string signer);
}
