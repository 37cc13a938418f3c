using Galvotec.Pos.Contracts.Insights;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Bu işletmeye bağlı zincir sahipleri satırı:
/// uygulama yalnız okur; tam kapsamın kaldırılamaz olmasının nedeni bu
/// satırda insan diliyle gösterilir.
/// </summary>
public sealed record OwnerLinkRow(InsightsLinkedOwnerDto Dto)
{
    /// <summary>
    /// Fixed tr-TR culture so SinceText always formats as day.month.year regardless of the
    /// machine's culture; CreatedAt is converted to local time first, so a link created late in the
    /// UTC day can show the next date. Any Scope other than "tenant" (case-insensitive) counts as
    /// this business only, and any Via other than "invitation" displays as link code.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Sahip adı.</summary>
    public string Name => Dto.OwnerDisplayName;

    /// <summary>Maskeli e-posta.</summary>
    public string Email => Dto.OwnerEmailMasked;

    /// <summary>Tüm şubelerin kapsamı mı.</summary>
    public bool IsTenantWide => string.Equals(Dto.Scope, "tenant", StringComparison.OrdinalIgnoreCase);

    /// <summary>Kapsam ekran metni.</summary>
    public string ScopeText => IsTenantWide ? "Tüm şubeler (zincir)" : "Bu işletme";

    /// <summary>Nasıl bağlandığı.</summary>
    public string ViaText => string.Equals(Dto.Via, "invitation", StringComparison.OrdinalIgnoreCase)
        ? "Davet" : "Bağlama kodu";

    /// <summary>Bağlanma tarihi.</summary>
    public string SinceText => Dto.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy", Tr);

    /// <summary>Tam kapsam uygulamadan kaldırılamaz.</summary>
    public bool CanRemove => !IsTenantWide;

    /// <summary>Tam kapsamlı satırın yasal yolu ekranda da açıkça yazılır.</summary>
    public string? RemoveHint => IsTenantWide
        ? "Zincirin tüm şubelerini kapsayan bağlantıyı patron uygulamadan ya da Lokmo Merkez kaldırır."
        : null;
}
