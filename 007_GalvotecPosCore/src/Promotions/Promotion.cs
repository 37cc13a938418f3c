/*
 * Stores a discount campaign as searchable columns plus a JSON copy of its full rule, and controls
 * how that record may change. Local records and records from the central system enter through
 * separate factories. Both factories, and both update paths, pass through Apply, which normalizes
 * and validates the rule, writes the columns and JSON, and bumps Revision. Local edits need the
 * campaign permission and are refused for central or archived records. The central paths skip the
 * permission check, and UpdateCentral can bring an archived record back. ToRule rebuilds a rule
 * from the JSON but lets the columns win.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Bir indirim kampanyasının kaydı. Gerçek iş kuralı (<see cref="PromotionRule"/>)
/// <see cref="DefinitionJson"/> içinde yaşar; sahada okunan sütunlar (aktif,
/// öncelik, tarihler) ayrı tutulur.
/// </summary>
public sealed class Promotion : Entity
{
    /// <summary>
    /// Private; the shown factories call it through object initializers, and the placeholder
    /// strings keep non-null properties valid until Apply overwrites them.
    /// </summary>
    private Promotion()
    {
        Name = string.Empty;
        DefinitionJson = "{}";
        CreatedByName = string.Empty;
        UpdatedByName = string.Empty;
    }

    public string Name { get; private set; }
    public PromotionKind Kind { get; private set; }
    public PromotionTemplate Template { get; private set; }
    public bool IsActive { get; private set; }
    public int Priority { get; private set; }
    public PromotionStacking Stacking { get; private set; }
    public DateOnly? StartDate { get; private set; }
    public DateOnly? EndDate { get; private set; }
    public string DefinitionJson { get; private set; }

    /// <summary>
    /// Bu kayıt merkezden mi geliyor? Merkez kaydı yerelde düzenlenemez;
    /// yalnız merkezden gelen değişiklikle güncellenir.
    /// </summary>
    public PromotionSource Source { get; private set; }
    public Guid? CentralId { get; private set; }
    public long CentralVersion { get; private set; }
    /// <summary>
    /// Kayıt arşivlendi (merkez kaydı için: merkezde artık yok). Yerelden
    /// kalkmaz; pasif kalır, düzenlenemez.
    /// </summary>
    public bool IsArchived { get; private set; }
    /// <summary>
    /// Starts at 0 and grows by one on each successful Apply, so a freshly created promotion has
    /// Revision 1; SetActive and the archive methods change state without bumping it.
    /// </summary>
    public int Revision { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public string CreatedByName { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public string UpdatedByName { get; private set; }

    /// <summary>
    /// Permission is checked before anything is built; whatever Id the incoming rule carries is
    /// ignored, because Apply stamps the entity's own Id into it.
    /// </summary>
    public static Promotion Create(PromotionRule rule, OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        var promotion = new Promotion
        {
            Source = PromotionSource.Local,
            CreatedAt = ctx.Now,
            CreatedByUserId = ctx.UserId,
            CreatedByName = ctx.UserName
        };
        promotion.Apply(rule, ctx.Now, ctx.UserName);
        return promotion;
    }

    /// <summary>
    /// Unlike Create, no permission check is made here; if Apply rejects the rule the exception
    /// propagates and no record is returned.
    /// </summary>
    public static Promotion CreateCentral(PromotionRule rule, Guid centralId, long version, OpContext ctx)
    {
        var promotion = new Promotion
        {
            Source = PromotionSource.Central,
            CentralId = centralId,
            CentralVersion = version,
            CreatedAt = ctx.Now,
            CreatedByUserId = ctx.UserId,
            CreatedByName = ctx.UserName
        };
        promotion.Apply(rule, ctx.Now, ctx.UserName);
        return promotion;
    }

    /// <summary>
    /// Sonucun aktif olup olmadığı satır sütunundan okunur — kuralın içindeki
    /// IsActive gömülü başlangıç değeridir, karıştırılmaz.
    /// </summary>
    public PromotionRule ToRule() =>
        PromotionJson.ReadRule(DefinitionJson) with
        {
            Id = Id,
            Name = Name,
            Kind = Kind,
            Template = Template,
            IsActive = IsActive && !IsArchived,
            Priority = Priority,
            Stacking = Stacking
        };

    /// <summary>
    /// Order of checks: permission first, then central records are refused with
    /// promotion_central_readonly, then archived local ones with record_immutable, and only then
    /// does Apply run.
    /// </summary>
    public void Update(PromotionRule rule, OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        if (Source == PromotionSource.Central)
        {
            throw new DomainException("promotion_central_readonly");
        }

        if (IsArchived)
        {
            throw new DomainException("record_immutable");
        }

        Apply(rule, ctx.Now, ctx.UserName);
    }

    /// <summary>
    /// Merkezden gelen değişikliği uygular; yerelde pasif olan kayıt pasif
    /// kalır, arşiv işareti kalkar. Kural yine yerel doğrulamadan geçmelidir.
    /// </summary>
    public void UpdateCentral(PromotionRule rule, long version, OpContext ctx)
    {
        // Archived counts as previously active so that a record revived by the center follows the
        // central flag: archived plus a central active rule gives an active record with IsArchived
        // cleared below.
        var wasActive = IsActive || IsArchived;
        // A local deactivation survives central updates: the result is active only if it was
        // active (or archived) before and the central rule is active too.
        Apply(rule with { IsActive = wasActive && rule.IsActive }, ctx.Now, ctx.UserName);
        // Set only after Apply succeeds, so a central rule that fails validation leaves the stored
        // version and archive flag as they were.
        CentralVersion = version;
        IsArchived = false;
    }

    public void SetActive(bool active, OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        if (IsArchived)
        {
            throw new DomainException("record_immutable");
        }

        // Setting the current value again returns early without touching UpdatedAt.
        if (IsActive == active)
        {
            return;
        }

        IsActive = active;
        Touch(ctx.Now, ctx.UserName);
    }

    /// <summary>Kayıt silinmez, akışlardan düşer.</summary>
    public void Archive(OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        // Both flags are set; ToRule would report inactive anyway, because it combines IsActive
        // with !IsArchived.
        IsArchived = true;
        IsActive = false;
        Touch(ctx.Now, ctx.UserName);
    }

    public void ArchiveCentral(OpContext ctx)
    {
        // Same effect as Archive, but without the permission check.
        IsArchived = true;
        IsActive = false;
        Touch(ctx.Now, ctx.UserName);
    }

    /// <summary>Mevcut kuralın "(kopya)" işaretli, pasif bir benzeri.</summary>
    public Promotion Copy(OpContext ctx)
    {
        ctx.Require(Permission.ManageCampaigns);
        var source = ToRule();
        // Example: a 78-character name becomes 86 characters with the suffix and is cut to its
        // first 80, which clips part of the suffix.
        var name = Name + " (kopya)";
        if (name.Length > 80)
        {
            name = name[..80];
        }

        // Going through Create makes the copy a new local record (Source Local even when the
        // original is central) and re-runs the permission check and validation; Id Empty and
        // IsActive false override what ToRule returned.
        return Create(source with { Id = Guid.Empty, Name = name, IsActive = false }, ctx);
    }

    private void Apply(PromotionRule rule, DateTimeOffset now, string userName)
    {
        // Normalization example: branch codes [" ist1", "IST1 ", ""] become ["IST1"]; channels and
        // schedule days are deduplicated and put in a fixed sorted order.
        var normalized = rule with
        {
            Id = Id,
            Name = (rule.Name ?? string.Empty).Trim(),
            ReceiptLabel = string.IsNullOrWhiteSpace(rule.ReceiptLabel) ? null : rule.ReceiptLabel.Trim(),
            BranchCodes = rule.BranchCodes
                .Select(c => c.Trim().ToUpperInvariant())
                .Where(c => c.Length > 0)
                .Distinct()
                .ToList(),
            Channels = rule.Channels.Distinct().OrderBy(c => c).ToList(),
            Schedule = rule.Schedule with
            {
                Days = rule.Schedule.Days.Distinct().OrderBy(d => d).ToList()
            }
        };
        // Validation runs on the normalized rule, and all errors are joined into one
        // space-separated detail; nothing is assigned before this point, so a rejected rule leaves
        // the entity unchanged.
        var errors = PromotionRuleValidator.Validate(normalized);
        if (errors.Count > 0)
        {
            throw new DomainException("promotion_invalid", string.Join(" ", errors));
        }

        Name = normalized.Name;
        Kind = normalized.Kind;
        Template = normalized.Template;
        IsActive = normalized.IsActive;
        Priority = normalized.Priority;
        Stacking = normalized.Stacking;
        StartDate = normalized.Schedule.StartDate;
        EndDate = normalized.Schedule.EndDate;
        // The JSON keeps the whole normalized rule, including the entity Id, while the columns
        // above mirror only the fields read directly.
        DefinitionJson = PromotionJson.WriteRule(normalized);
        Revision++;
        Touch(now, userName);
    }

    /// <summary>
    /// Only the audit time and name change here; Revision is left to Apply.
    /// </summary>
    private void Touch(DateTimeOffset now, string userName)
    {
        UpdatedAt = now;
        UpdatedByName = userName;
    }
}
