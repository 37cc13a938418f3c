namespace Galvotec.Update;

/// <summary>
/// Reddedilen her manifest/paket burada tipli RED nedeniyle biter. Üst
/// katman neden kodundan kullanıcıya açıklama üretir.
/// </summary>
public sealed class UpdateRejectedException(string reason, string message) : Exception(message)
{
    /// <summary>
    /// Short machine code such as "bad_signature" or "rollback_attack"; the message is for humans.
    /// </summary>
    public string Code { get; } = reason;
}
