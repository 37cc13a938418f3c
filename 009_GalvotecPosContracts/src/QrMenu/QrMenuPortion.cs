/*
 * Immutable record of one portion: names, price, optional campaign price.
 */
using System;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuPortion(Guid Id, string Name, string NameEn, decimal Price, decimal? CampaignPrice);
