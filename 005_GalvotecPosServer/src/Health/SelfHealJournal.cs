/*
 * An in-memory journal of self-heal actions, newest first, capped at 50 entries and guarded by one
 * lock. Details longer than 200 characters are truncated.
 */
using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Server.Health;

/// <summary>Dziennik ostatnich działań samonaprawy (najwyżej 50) — trafia do raportu.</summary>
public sealed class SelfHealJournal
{
    private readonly TimeProvider _time;
    private readonly LinkedList<SelfHealActionDto> _recent;
    private readonly object _lock;

    public SelfHealJournal(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _recent = new LinkedList<SelfHealActionDto>();
        _lock = new object();
    }

    public void Record(string action, string result, string? detail = null)
    {
        lock (_lock)
        {
            // Adding at the head keeps the newest entry first, so Recent returns the latest
            // actions.
            _recent.AddFirst(new SelfHealActionDto
            {
                At = _time.GetUtcNow(),
                Action = action,
                Result = result,
                Detail = detail is { Length: > 200 } ? detail[..200] : detail,
            });
            // The oldest entries are dropped from the tail until at most 50 remain.
            while (_recent.Count > 50) { _recent.RemoveLast(); }
        }
    }

    public IReadOnlyList<SelfHealActionDto> Recent(int take)
    {
        // A copied list is built under the lock; a take of zero or less returns an empty list.
        lock (_lock) { return _recent.Take(take).ToList(); }
    }
}
