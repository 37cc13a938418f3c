/*
 * Immutable line of a day close summary pairing a label with an amount, an optional share
 * defaulting to zero and the amount formatted as TRY.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed record DayCloseAmountLine(string Label, decimal Amount, double Share = 0d)
{
    public string AmountText => Money.Format(Amount, "TRY");
}
