/*
 * Six subscription phases with implicit values 0 to 5, so Perpetual is the default.
 */
namespace Galvotec.Pos.Licensing;

public enum SubscriptionPhase { Perpetual, Active, Grace, Locked, TrialActive, TrialEnded }
