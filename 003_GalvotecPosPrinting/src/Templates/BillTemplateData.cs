/*
 * Immutable records holding bill data: item lines with price, quantity and modifiers, plus
 * labelled amount lines and VAT breakdown lines.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Printing.Templates;

public sealed record BillLine
{
    public required string Name { get; init; }
    public decimal Quantity { get; init; } = 1;
    public decimal UnitPrice { get; init; }
    public decimal? Total { get; init; }
    public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();
    public bool IsComplimentary { get; init; }

    /// <summary>
    /// Complimentary lines count as zero; otherwise an explicit Total wins, else quantity times
    /// price rounded to cents, so 3 × 0.125 = 0.375 gives 0.38.
    /// </summary>
    public decimal EffectiveTotal => IsComplimentary
        ? 0m
        : Total ?? decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
}

public sealed record AmountLine(string Label, decimal Amount);

public sealed record VatLine(decimal Rate, decimal BaseAmount, decimal VatAmount);
