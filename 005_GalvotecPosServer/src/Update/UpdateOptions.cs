namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Ρυθμίσεις τοπικού UpdateService. Ενεργό μόνο στον Server.
/// </summary>
public sealed class UpdateOptions
{
    public const string Section = "Update";

    /// <summary>
    /// Διακόπτης λειτουργίας. Default ON.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Βάση του cloud ενημερώσεων. <c>null</c> = ίδιο cloud με το licensing.
    /// </summary>
    public string? CloudBaseUrl { get; set; }

    /// <summary>
    /// Sent to the cloud as given; nothing here limits it to known channel names.
    /// </summary>
    public string Channel { get; set; } = "stable";

    /// <summary>
    /// Κάθε πόσα λεπτά ρωτά το cloud.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// Καθυστέρηση πριν τον πρώτο έλεγχο μετά την εκκίνηση.
    /// </summary>
    public int FirstCheckDelaySeconds { get; set; } = 120;

    /// <summary>
    /// Συχνότητα επανάληψης του γύρου.
    /// </summary>
    public int LoopSeconds { get; set; } = 60;

    /// <summary>
    /// Παράθυρο εφαρμογής ενημερώσεων, ώρα μόνο.
    /// </summary>
    public string WindowStart { get; set; } = "00:00";
    /// <summary>
    /// Both window ends are "HH:mm" strings read elsewhere; the default range runs from midnight to
    /// five in the morning.
    /// </summary>
    public string WindowEnd { get; set; } = "05:00";

    public bool AllowAfterEndOfDay { get; set; } = true;
    /// <summary>
    /// When AllowAfterEndOfDay is on, this many quiet minutes after end of day are needed before an
    /// update may apply.
    /// </summary>
    public int QuietMinutesAfterEndOfDay { get; set; } = 30;

    /// <summary>
    /// Τρόπος εκκίνησης του updater.
    /// </summary>
    public string ApplyMode { get; set; } = "task";

    public string? InstallRoot { get; set; }
    public string? ProgramDataRoot { get; set; }
    public string? UpdaterPath { get; set; }

    /// <summary>
    /// Mandatory updates get a shorter limit than normal ones: 24 hours against 72 by default.
    /// </summary>
    public int MaxDeferHours { get; set; } = 72;
    public int MandatoryMaxDeferHours { get; set; } = 24;

    /// <summary>
    /// Terminals that have not pinged for this long do not count as "someone online" — without this, one
    /// stray Client record holds the client build hostage forever.
    /// </summary>
    public int TerminalStaleDays { get; set; } = 7;

    /// <summary>
    /// How long, in minutes, the apply step is watched.
    /// </summary>
    public int ApplyWatchMinutes { get; set; } = 10;

    /// <summary>
    /// Ο ελάχιστος Client που δέχεται αυτός ο Server.
    /// </summary>
    public string MinClientVersion { get; set; } = "0.0.0";
}
