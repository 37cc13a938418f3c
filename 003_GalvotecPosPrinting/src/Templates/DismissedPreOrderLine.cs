namespace Galvotec.Pos.Printing.Templates;

/// <summary>Teslim alınmaz rezervasyon &amp; sipariş (onaylı red / iptal) fişi için tek satır.</summary>
public sealed record DismissedPreOrderLine(
    string CustomerName,
    string TableName,
    decimal EstimatedTotal,
    string Reason,
    string ApprovedBy,
    bool WasSentToKitchen);
