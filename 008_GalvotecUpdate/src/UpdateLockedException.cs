namespace Galvotec.Update;

/// <summary>Dosyalar/klasörler süre içinde kilitli kaldı — değişim yapılamadı.</summary>
public sealed class UpdateLockedException : Exception
{
    /// <summary>
    /// Thrown when the locked-file retry window runs out, so callers can abort and roll back.
    /// </summary>
    public UpdateLockedException(string message) : base(message)
    {
    }
}
