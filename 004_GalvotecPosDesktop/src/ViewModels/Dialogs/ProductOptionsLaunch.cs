/*
 * Launch parameters: a quantity that defaults to one and an optional earlier ProductChoice.
 */
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed record ProductOptionsLaunch(decimal Quantity = 1m, ProductChoice? LastChoice = null);
