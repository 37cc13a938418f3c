using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// GMP-3 v3.1.0 §4.3 bağlantı durum makinesi (E-GMP3-01: OK 1; tek-aktif-istek ihlali Busy'ye sıkıştırır — 3.2.0 §3.1.1,
/// canlı Eco `0x1D`; 3.1.0 §3.5 ERR 5 da Busy ile aynı kurala bağlanır).
/// Geçiş tablosu (§4.3'ten): TransportOpen → Pairing → Paired → SessionOpen ⇄ Busy; her yerden Faulted/Disconnected.
/// Santinel servis yanıtı bağlantıyı kesmez: durum Faulted'a çekilir (sahipten session_recover bekler), taşıma açık kalır.
/// GMP-1 FiscalSessionStateMachine'in muadili.
/// </summary>
public sealed class GmpSessionStateMachine
{
    private readonly object _sync = new();

    public GmpLinkState State { get; private set; } = GmpLinkState.Disconnected;

    public event Action<GmpLinkState, GmpLinkState>? Changed;

    /// <summary>
    /// Disconnected may only go to TransportOpen, and Faulted only back to Disconnected or
    /// TransportOpen. So no state can be entered twice in a row through the table; a repeat is
    /// handled as a no-op before lookup.
    /// </summary>
    private static readonly Dictionary<GmpLinkState, GmpLinkState[]> Allowed = new()
    {
        [GmpLinkState.Disconnected] = [GmpLinkState.TransportOpen],
        [GmpLinkState.TransportOpen] = [GmpLinkState.Pairing, GmpLinkState.Paired, GmpLinkState.Disconnected, GmpLinkState.Faulted],
        [GmpLinkState.Pairing] = [GmpLinkState.Paired, GmpLinkState.Disconnected, GmpLinkState.Faulted],
        [GmpLinkState.Paired] = [GmpLinkState.SessionOpen, GmpLinkState.Disconnected, GmpLinkState.Faulted],
        [GmpLinkState.SessionOpen] = [GmpLinkState.Busy, GmpLinkState.Paired, GmpLinkState.Disconnected, GmpLinkState.Faulted],
        [GmpLinkState.Busy] = [GmpLinkState.SessionOpen, GmpLinkState.Faulted, GmpLinkState.Disconnected],
        [GmpLinkState.Faulted] = [GmpLinkState.Disconnected, GmpLinkState.TransportOpen],
    };

    /// <summary>
    /// Reads State without the lock, so the answer can be stale by the time TransitionTo runs;
    /// TransitionTo checks again.
    /// </summary>
    public bool CanTransition(GmpLinkState to) => Allowed[State].Contains(to);

    /// <summary>Geçersiz geçiş = içeride bug; sessizce yutmak yerine patlat (FiscalSessionStateMachine ile aynı davranış).</summary>
    public void TransitionTo(GmpLinkState to)
    {
        GmpLinkState from;
        lock (_sync)
        {
            from = State;
            // Asking for the current state returns quietly without raising Changed, even for
            // states that don't list themselves.
            if (from == to)
            {
                return;
            }
            // Every enum value used as a key must be in Allowed, or the lookup throws
            // KeyNotFoundException instead of the intended error.
            if (!Allowed[from].Contains(to))
            {
                throw new InvalidOperationException($"GMP-3 durum geçişi geçersiz: {from} → {to}.");
            }
            State = to;
        }
        // Raised outside the lock so handlers can call back in without deadlock; a handler may
        // therefore see State already moved past to.
        Changed?.Invoke(from, to);
    }

    public void Require(params GmpLinkState[] states)
    {
        // Unlocked read; it throws FiscalException with InvalidState, not
        // InvalidOperationException, so callers see a domain error.
        if (!states.Contains(State))
        {
            throw new FiscalException(FiscalErrorCode.InvalidState,
                $"GMP-3 bağlantı durumu uygun değil: {State} (beklenen: {string.Join("/", states)}).");
        }
    }
}
