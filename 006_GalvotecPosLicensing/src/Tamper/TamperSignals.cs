namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Holds one set of signals. StartupIntegrityResult carries one copy for the raw observation and
/// one for the reported view.
/// </summary>
public sealed record TamperSignals
{
    /// <summary>Başlangıçta bir hata ayıklayıcı bağlıydı.</summary>
    public bool DebuggerAttached { get; init; }

    /// <summary>Bütünlük denetimi başarısız: manifest değiştirilmiş, imzası geçersiz ya da üretim kanalında imzasız.</summary>
    public bool IntegrityFailed { get; init; }

    /// <summary>Authenticode imzası yok ya da doğrulanamadı.</summary>
    public bool AuthenticodeInvalid { get; init; }

    /// <summary>
    /// Defaults to empty, never null, so joining and enumerating need no null checks.
    /// </summary>
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();

    /// <summary>En az bir sinyal ateşlendi mi.</summary>
    public bool Any => DebuggerAttached || IntegrityFailed || AuthenticodeInvalid;
}
