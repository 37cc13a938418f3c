namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Cihaza bildirilen bilgilendirme fişi (ADISYON) tipi — referans cashinfo.type.
/// </summary>
public enum InfoReceiptKind
{
    /// <summary>
    /// Other is 9, leaving a gap after 5; the values follow the device's cashinfo.type, so keep
    /// them as they are.
    /// </summary>
    Invoice = 0,
    EArchiveInvoice = 1,
    EInvoice = 2,
    MealVoucher = 3,
    CurrentAccountCollection = 4,
    Advance = 5,
    Other = 9
}
