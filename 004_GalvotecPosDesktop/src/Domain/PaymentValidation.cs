namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ödeme penceresinde "Tamam"a basmadan önce kontrol edilen kurallar
/// </summary>
public enum PaymentValidation
{
    /// <summary>
    /// Zero means every check passed and the payment may go on.
    /// </summary>
    Ok = 0,
    AmountRequired = 1,
    ExceedsBalance = 2,
    NothingToPay = 3,
    MealCardBrandRequired = 4,
    CustomerRequired = 5,
    QrTokenRequired = 6,
}
