/*
 * Immutable record carrying a serial number, fingerprint, sequence and date, compared by value.
 */
using System;

namespace Galvotec.Pos.Fiscal.Vendors.Pavo;

public sealed record PavoHandle(string SerialNumber, string Fingerprint, long Sequence, DateTimeOffset Date);
