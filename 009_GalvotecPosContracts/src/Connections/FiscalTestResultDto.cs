/*
 * Immutable record pairing a test's Success flag and Message with a FiscalStatusDto.
 */
using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Contracts.Connections;

public sealed record FiscalTestResultDto(
    bool Success,
    string Message,
    FiscalStatusDto Status);
