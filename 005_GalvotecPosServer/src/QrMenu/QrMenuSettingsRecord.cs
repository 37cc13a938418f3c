using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR meni podešavanja.
/// </summary>
public sealed record QrMenuSettingsRecord
{
    /// <summary>Da li je QR meni javno online.</summary>
    public bool Enabled { get; init; }

    /// <summary>URL slug javnog menija.</summary>
    public string Slug { get; init; } = string.Empty;

    /// <summary>Naziv objekta na meniju.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Tagline ispod naziva (npr "Domaća pizza iz peći na drva").</summary>
    public string? Tagline { get; init; }

    /// <summary>Tagline na engleskom.</summary>
    public string? TaglineEn { get; init; }

    /// <summary>Theme - "Dark" ili "Light".</summary>
    public string Theme { get; init; } = "Dark";

    /// <summary>Primary boja (hex).</summary>
    public string? PrimaryColor { get; init; }

    /// <summary>Da li je EN prevod aktivan (toggle visible).</summary>
    public bool EnglishEnabled { get; init; }

    /// <summary>Default jezik - "sr" ili "en".</summary>
    public string DefaultLanguage { get; init; } = "sr";

    /// <summary>Adresa u footer-u.</summary>
    public string? Address { get; init; }

    /// <summary>Grad u footer-u.</summary>
    public string? City { get; init; }

    /// <summary>Telefon u footer-u.</summary>
    public string? Phone { get; init; }

    /// <summary>Da li se cijene prikazuju (false = samo ingredients info, npr samo na beer kartama).</summary>
    public bool ShowPrices { get; init; } = true;

    /// <summary>Logo slika (null = nema).</summary>
    public QrImageRef? Logo { get; init; }
}

/// <summary>
/// Image reference - hash, stanje upload-a i Cloud ID.
/// </summary>
public sealed record QrImageRef
{
    /// <summary>
    /// Defaults describe an image not yet uploaded: empty hash, JPEG content type, state Missing,
    /// no cloud ids and zero attempts.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public string ContentType { get; init; } = "image/jpeg";
    /// <summary>
    /// Record equality compares every field here, so any change of state, error or attempt count
    /// makes the owning meta unequal and no longer empty.
    /// </summary>
    public QrMenuImageState State { get; init; } = QrMenuImageState.None;
    public string? CloudId { get; init; }
    public string? CloudUrl { get; init; }
    public string? ThumbCloudId { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Starts at zero and is never changed by this record itself; new values come only through
    /// with-expressions.
    /// </summary>
    public int Attempts { get; init; }
}
