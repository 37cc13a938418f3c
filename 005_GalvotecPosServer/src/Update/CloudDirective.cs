/*
 * Immutable record of a directive: component, action, two versions and a reason, all as strings.
 */
namespace Galvotec.Pos.Server.Update;
public sealed record CloudDirective(string Component, string Action, string Version, string TargetVersion, string Reason);
