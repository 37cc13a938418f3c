namespace Galvotec.Pos.Contracts.Customers;

/// <summary>What one line of an open-account statement records.</summary>
public enum CustomerAccountEntryKind
{
    OpeningBalance = 1,
    OrderSale = 2,
    SaleVoided = 3,
    Payment = 4
}
