/*
 * Carries the reply to a device integrity report: whether it was accepted, whether the device is
 * restricted, and an optional message.
 */
namespace Galvotec.Pos.Contracts.Auth;

public sealed record DeviceIntegrityReportResponse(
    bool Accepted,
    bool Restricted,
    string? Message);
