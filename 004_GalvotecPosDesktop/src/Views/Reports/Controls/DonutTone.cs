namespace Galvotec.Pos.Desktop.Views.Reports.Controls;

/// <summary>Donut (2.6) mini bar'ın ve partial arc'ın tonu.</summary>
public enum DonutTone
{
    /// <summary>
    /// Without explicit values, Cash is zero, so an unset tone shows as cash.
    /// </summary>
    Cash,
    Card,
    Meal,
    Account,
    Other
}
