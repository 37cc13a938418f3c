/*
 * Immutable record giving the service, host and reason for a rejected certificate.
 */
using System;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record CloudCertificateRejectedEvent(
    string Service,
    string Host,
    string Reason,
    DateTimeOffset At);
