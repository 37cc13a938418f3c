/*
 * Immutable record holding a modifier's identifier, two name strings, a kind string and a decimal
 * price delta.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuModifier(Guid Id, string Name, string NameEn, string Kind, decimal PriceDelta);
