namespace Galvotec.Pos.Data;

/// <summary>Kullanıcı şema onayını vermedi — hiçbir şey yapılmaz.</summary>
public sealed class RestoreDeclinedException : Exception
{
    public RestoreDeclinedException()
        : base("Şema farkları onaylanmadı; geri yükleme yapılmadı, veritabanına dokunulmadı.") { }
}

/// <summary>
/// Kaynakta/yedekte/hedefte yer yetmiyor. Bunu bir daha denemek aynı boş yeri verir.
/// </summary>
public sealed class RestoreSpaceException : IOException
{
    /// <summary>
    /// Derives from IOException so callers catching IO failures also catch it; retrying will not
    /// help.
    /// </summary>
    public RestoreSpaceException(string message) : base(message) { }
}

/// <summary>
/// Yedek geri yükleme güvenlik kapısından geçmedi.
/// </summary>
public sealed class UnsafeBackupException : Exception
{
    /// <param name="partial">The target database was already replaced (and rolled back).</param>
    public UnsafeBackupException(IReadOnlyList<string> findings, bool partial)
        : base("Yedek geri yükleme güvenlik kapısından geçmedi: " + string.Join("; ", findings))
    {
        Findings = findings;
        DatabaseReplaced = partial;
    }

    public IReadOnlyList<string> Findings { get; }

    /// <summary>
    /// Separate from Findings, so callers can tell whether the target database was already
    /// overwritten.
    /// </summary>
    public bool DatabaseReplaced { get; }
}
