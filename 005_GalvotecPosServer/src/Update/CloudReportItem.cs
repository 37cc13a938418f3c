/*
 * Immutable report record for one component change, with a nullable ReleaseId and an offset-aware
 * timestamp.
 */
using System;
namespace Galvotec.Pos.Server.Update;
public sealed record CloudReportItem(string Component, Guid? ReleaseId, string FromVersion, string ToVersion, string Outcome, string Code, string Detail, DateTimeOffset At, string Terminal);
