/*
 * Derives the end-of-term state of a time-limited license from a LicensePayload, with no stored
 * state. GraceEndsAt settles the last usable moment. Evaluate then compares that moment, the
 * expiry and the given UTC time to choose a SubscriptionPhase. It returns that phase with the days
 * left, a trial flag and a user message.
 */
namespace Galvotec.Pos.Licensing;

/// <summary>
/// Yıllık lisansın dönem sonu davranışı: deneme süresi, dönem sonu ek süresi ve
/// bunlardan türeyen abonelik evresi.
/// </summary>
public static class SubscriptionTerms
{
    public const int DefaultGraceDays = 3;
    public const int TrialDays = 14;
    public const string TrialSerialPrefix = "ZALVEVEX-DNM-";

    /// <summary>
    /// The ordinal match is case-sensitive, and a null serial gives false.
    /// </summary>
    public static bool IsTrialSerial(string? serial) =>
        serial != null && serial.StartsWith(TrialSerialPrefix, StringComparison.Ordinal);

    public static bool IsTrial(LicensePayload license) => license.IsTrial;

    /// <summary>
    /// Son kullanılabilme tarihi: imzalı değer varsa o; yoksa süreli lisansta bitiş
    /// tarihi (denemede ek süre yok, diğerlerinde <see cref="DefaultGraceDays"/> gün eklenir).
    /// </summary>
    public static DateTime? GraceEndsAt(LicensePayload license)
    {
        // A signed grace end wins over the computed rule, even for perpetual or trial licenses.
        if (license.GraceEndsAt is DateTime signedGraceEnd)
        {
            return signedGraceEnd;
        }

        if (license.Type == LicenseType.Perpetual || license.ExpiresAt is not DateTime expiresAt)
        {
            return null;
        }

        // For example, expiry on the 10th gives the 13th for a paid license and stays on the 10th
        // for a trial.
        return IsTrial(license) ? expiresAt : expiresAt.AddDays(DefaultGraceDays);
    }

    public static DateTime? UsableUntil(LicensePayload license) => GraceEndsAt(license);

    public static SubscriptionPhaseInfo Evaluate(LicensePayload license, DateTime nowUtc)
    {
        bool isTrial = IsTrial(license);
        DateTime? expiresAt = license.ExpiresAt;
        DateTime? graceEndsAt = GraceEndsAt(license);

        // int.MaxValue as days left marks the absence of any limit.
        if (!isTrial && license.IsFree && !expiresAt.HasValue)
        {
            return new SubscriptionPhaseInfo(SubscriptionPhase.Perpetual, null, null, int.MaxValue, false,
                "Ücretsiz lisans, süre sınırı yok.");
        }

        // Trials never reach this branch. A Perpetual-typed license still reports its expiry here
        // if it has one.
        if (!isTrial && (license.Type == LicenseType.Perpetual || !expiresAt.HasValue))
        {
            return new SubscriptionPhaseInfo(SubscriptionPhase.Perpetual, expiresAt, null, int.MaxValue, false,
                "Süresiz lisans.");
        }

        // Only trials get this far without an expiry, and they are treated as ended.
        if (!expiresAt.HasValue)
        {
            return new SubscriptionPhaseInfo(SubscriptionPhase.TrialEnded, null, null, 0, true,
                "Deneme süresi bulunamadı.");
        }

        // The comparison is strict, so at the exact expiry instant the code falls through to the
        // ended or grace branches.
        if (nowUtc < expiresAt.Value)
        {
            int daysLeft = DaysUntil(nowUtc, expiresAt.Value);
            if (!isTrial)
            {
                return new SubscriptionPhaseInfo(SubscriptionPhase.Active, expiresAt, graceEndsAt, daysLeft, false,
                    $"Aboneliğin bitmesine {daysLeft} gün kaldı.");
            }

            return new SubscriptionPhaseInfo(SubscriptionPhase.TrialActive, expiresAt, graceEndsAt, daysLeft, true,
                $"Deneme süresinin bitmesine {daysLeft} gün kaldı.");
        }

        // Trials skip the grace phase here, even when GraceEndsAt returned a later date.
        if (isTrial)
        {
            return new SubscriptionPhaseInfo(SubscriptionPhase.TrialEnded, expiresAt, graceEndsAt, 0, true,
                "Deneme süresi sona erdi.");
        }

        // Grace covers the span from expiry up to, but not including, graceEnd.
        if (graceEndsAt is DateTime graceEnd && nowUtc < graceEnd)
        {
            int graceDaysLeft = DaysUntil(nowUtc, graceEnd);
            return new SubscriptionPhaseInfo(SubscriptionPhase.Grace, expiresAt, graceEnd, graceDaysLeft, false,
                $"Abonelik sona erdi; ek süre içinde {graceDaysLeft} gün kaldı, lütfen yenileyin.");
        }

        return new SubscriptionPhaseInfo(SubscriptionPhase.Locked, expiresAt, graceEndsAt, 0, false,
            "Abonelik ve ek süre sona erdi.");
    }

    /// <summary>
    /// Partial days round up and negatives clamp to 0, so 1.2 days gives 2 and 0.01 days gives 1.
    /// </summary>
    private static int DaysUntil(DateTime from, DateTime to) =>
        Math.Max(0, (int)Math.Ceiling((to - from).TotalDays));
}
