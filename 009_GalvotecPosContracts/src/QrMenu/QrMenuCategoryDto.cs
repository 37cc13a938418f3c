/*
 * Immutable record carrying a menu category's identity, sort order, product count and image state.
 */
using System;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuCategoryDto(
    Guid CategoryId,
    string Name,
    int SortOrder,
    int ProductCount,
    QrMenuImageState ImageState,
    string? ImageUrl,
    string? Error);
