namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Klasik rapor ekranının sekmeleri.</summary>
public enum ReportTab
{
    EndOfDay,
    VoidsAndComps,
    Products,
    ClosedOrders,
    Users
}
