namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Counted-cash draft shared by the inline zamknięcie sheet and its window.
///
/// <para>In memory only, deliberately — a counted figure on somebody's till must
/// not be written to disk. It keeps the two zamknięcie entry points from
/// diverging: leaving the sheet saves here, and the next open of either one
/// offers to resume.</para>
/// </summary>
public sealed class DayCloseDraft
{
    public bool ResumeOnReturn { get; set; }
    public string? CountText { get; set; }
    public bool UseDenominations { get; set; }
    /// <summary>
    /// The keys are denomination values and the values are counts. The dictionary is cleared in
    /// place rather than replaced, so holders of the reference see the reset.
    /// </summary>
    public Dictionary<decimal, int> Denominations { get; } = [];
    public string? Note { get; set; }

    /// <summary>The session the draft was read from — a draft from another shift is not restored.</summary>
    public Guid? SessionId { get; set; }

    /// <summary>Opening balance seeded by the <c>przejęcie</c> journey, so the carried handover survives a leave-and-return.</summary>
    public decimal? HandoverOpening { get; set; }
    public string? HandoverFrom { get; set; }
    public DateTimeOffset? HandoverAt { get; set; }

    public void ClearHandover()
    {
        HandoverOpening = null;
        HandoverFrom = null;
        HandoverAt = null;
    }

    /// <summary>
    /// Handover fields survive Clear. They have their own ClearHandover, so resetting the count
    /// does not lose a carried opening balance.
    /// </summary>
    public void Clear()
    {
        ResumeOnReturn = false;
        CountText = null;
        UseDenominations = false;
        Denominations.Clear();
        Note = null;
        SessionId = null;
    }
}
