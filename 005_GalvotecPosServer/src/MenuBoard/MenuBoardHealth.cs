using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Server.MenuBoard
{
    /// <summary>
    /// Keeps what the long offline monitor saw last.
    /// </summary>
    public sealed class MenuBoardHealth
    {
        /// <param name="LongOffline">Number of long offline screens.</param>
        /// <param name="OldestSeen">The longest off screen.</param>
        /// <param name="CheckedAt">Time of the check.</param>
        public sealed record Snapshot(int LongOffline, DateTimeOffset? OldestSeen, DateTimeOffset? CheckedAt);

        /// <summary>
        /// The Snapshot is replaced whole and never mutated, so a reader sees count and times from
        /// the same check.
        /// </summary>
        private volatile Snapshot last = new(0, null, null);

        public Snapshot Last => last;

        public void Update(IReadOnlyList<MenuBoardScreenDto> screens, DateTimeOffset now)
        {
            // Example: at 18:00 a screen last seen at 11:00 is offline for 7 hours and counts; one
            // last seen at 13:00 does not.
            var off = screens.Where(s => MenuBoardHealthRules.IsLongOffline(s, now)).ToList();
            last = new Snapshot(
                off.Count,
                off.Count == 0 ? null : off.Min(s => s.LastSeenAt ?? s.PairedAt),
                now);
        }
    }

    /// <summary>
    /// A screen that was never seen is measured from PairedAt. An online screen never counts,
    /// however old its timestamps are.
    /// </summary>
    public static class MenuBoardHealthRules
    {
        /// <summary>Long offline: offline and 6 hours passed since it was last seen.</summary>
        public static bool IsLongOffline(MenuBoardScreenDto s, DateTimeOffset now) =>
            !s.Online && now - (s.LastSeenAt ?? s.PairedAt) >= TimeSpan.FromHours(6);
    }
}
