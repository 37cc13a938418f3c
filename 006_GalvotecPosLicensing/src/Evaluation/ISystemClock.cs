/*
 * Supplies the current UTC time through an interface, so the time source can be replaced.
 */
using System;
namespace Galvotec.Pos.Licensing.Evaluation;

public interface ISystemClock { DateTime UtcNow { get; } }
