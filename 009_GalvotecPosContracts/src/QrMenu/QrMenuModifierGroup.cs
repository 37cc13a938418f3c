/*
 * Immutable positional record describing a named modifier group, its selection bounds and
 * modifiers.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuModifierGroup(
    Guid Id,
    string Name,
    string NameEn,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<QrMenuModifier> Modifiers);
