namespace Galvotec.Pos.Contracts.Health;

/// <summary>Uzak destek oturumu başlatma isteği.</summary>
public sealed class StartRemoteSupportRequest
{
    /// <summary>Destek personeli için varsayılan ad.</summary>
    public const string DefaultStaffName = "GALVOTEC Destek";

    /// <summary>
    /// An empty string here stands for no name given. DefaultStaffName is the fallback value
    /// offered for it.
    /// </summary>
    public string StaffName { get; set; } = "";
    /// <summary>
    /// The value is in minutes. Nothing here limits its range.
    /// </summary>
    public int Minutes { get; set; } = 60;           // oturum süresi (dakika)
    public string? Note { get; set; }
    /// <summary>İstek GALVOTEC destek personelinden mi.</summary>
    public bool Kod16Destek { get; set; }
}

/// <summary>Uzak destek bağlantı bilgisi (bağlantı kimliği ve parola).</summary>
public sealed class RemoteSupportConnectionRequest
{
    /// <summary>
    /// Connection details for a remote support session. Both fields default to an empty string
    /// rather than null.
    /// </summary>
    public string ConnectionId { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Uzak destek oturumunu bitirme isteği; isteğe bağlı neden.</summary>
public sealed class EndRemoteSupportRequest
{
    /// <summary>
    /// Null means the session was ended without a reason.
    /// </summary>
    public string? Reason { get; set; }
}

/// <summary>Cihazın aktif/son destek isteği raporu.
/// State: "active" | "ended".</summary>
public sealed class SupportRequestReportDto
{
    /// <summary>
    /// State holds one of these two string values and starts as active.
    /// </summary>
    public const string StateActive = "active";
    public const string StateEnded = "ended";

    /// <summary>
    /// ExpiresAt is when the session should end on its own. EndedAt stays null until the session
    /// actually ends.
    /// </summary>
    public Guid SessionId { get; set; }
    public string? Problem { get; set; }
    public string? ConnectionId { get; set; }
    public string? Password { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? EndReason { get; set; }
    public string State { get; set; } = StateActive;
}

/// <summary>
/// A remote support session as seen from the device. Mode holds one of the Mode constants below or
/// is null.
/// </summary>
public sealed class RemoteSupportSessionDto
{
    /// <summary>
    /// These are the values expected in Mode.
    /// </summary>
    public const string ModeConsentCode = "consent-code";
    public const string ModeKod16Destek = "galvotec-destek";

    public Guid Id { get; set; }
    public string? ConsentCode { get; set; }
    public string StaffName { get; set; } = "";
    /// <summary>Onayı kim verdi; boşsa henüz onay yok.</summary>
    public string ApprovedBy { get; set; } = "";
    public string? Mode { get; set; }
    public string? ConnectionId { get; set; }
    public string? CloudState { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// This is carried as its own field and is not derived from EndedAt or ExpiresAt.
    /// </summary>
    public bool IsActive { get; set; }
}
