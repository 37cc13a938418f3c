/*
 * Immutable record pairing a payment type with its display name and glyph.
 */
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed record PaymentTypeOption(PaymentType Type, string Name, string Glyph);
