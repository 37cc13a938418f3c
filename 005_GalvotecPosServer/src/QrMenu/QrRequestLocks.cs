/*
 * Serializes work on a single QR request across callers. Each request id gets a one-slot
 * SemaphoreSlim, shared through a dictionary and reference-counted so the entry is removed once
 * its last waiter or holder leaves. Callers dispose the returned handle to release it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Pos.Server.QrMenu;

public static class QrRequestLocks
{
    public const string AlreadyHandled = "Bu istek zaten işlendi (başka bir cihazda onaylandı ya da reddedildi).";
    private sealed class Gate
    {
        public readonly SemaphoreSlim Lock = new(1, 1);
        public int Users;
    }
    private static readonly Dictionary<Guid, Gate> Gates = new();
    public static async Task<IDisposable> AcquireAsync(Guid requestId, CancellationToken ct)
    {
        Gate gate;
        lock (Gates) { if (!Gates.TryGetValue(requestId, out gate!)) Gates[requestId] = gate = new Gate(); gate.Users++; }
        // If the wait is cancelled the slot was never taken, so only the user count is dropped
        // before rethrowing.
        try { await gate.Lock.WaitAsync(ct); } catch { Release(requestId, gate, false); throw; }
        return new Releaser(requestId, gate);
    }
    private static void Release(Guid id, Gate gate, bool lockHeld)
    {
        if (lockHeld) gate.Lock.Release();
        lock (Gates) { if (--gate.Users == 0) Gates.Remove(id); }
    }
    private sealed class Releaser : IDisposable
    {
        private Guid _id;
        private Gate _gate;
        private int _done;
        public Releaser(Guid requestId, Gate gate) { _id = requestId; _gate = gate; }
        public void Dispose()
        {
            // Interlocked.Exchange makes any later Dispose do nothing, rather than releasing the
            // semaphore twice.
            if (Interlocked.Exchange(ref _done, 1) == 0) QrRequestLocks.Release(_id, _gate, true);
        }
    }
}
