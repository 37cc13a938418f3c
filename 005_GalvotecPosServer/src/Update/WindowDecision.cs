/*
 * Result of a window evaluation: whether to install, the resulting state, and the reasons for
 * waiting.
 */
using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Server.Update;

public sealed record WindowDecision(bool CanApply, UpdateState State, IReadOnlyList<string> Blockers);
