/*
 * Sorts a receipt number into information, training or fiscal kinds by its leading prefix.
 * IsFiscal and NumberLabel both build on that single classification.
 */
namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Fiş numarasındaki önekten fiş türünü çıkarır.
/// </summary>
public static class FiscalReceiptNumbering
{
    public const string InformationPrefix = "BF-";
    public const string TrainingPrefix    = "EGITIM-";
    public const string SimulatorPrefix   = "SIM-";

    public static ReceiptNumberKind Classify(string? receiptNo)
    {
        // Null, empty or whitespace-only numbers count as fiscal, so IsFiscal returns true for
        // them.
        if (string.IsNullOrWhiteSpace(receiptNo)) return ReceiptNumberKind.Fiscal;
        // Leading spaces are ignored and prefixes match case-insensitively, so " sim-42"
        // classifies as Training.
        var n = receiptNo.TrimStart();
        if (n.StartsWith(InformationPrefix, StringComparison.OrdinalIgnoreCase)) return ReceiptNumberKind.Information;
        // The training and simulator prefixes both map to the same Training kind.
        if (n.StartsWith(TrainingPrefix, StringComparison.OrdinalIgnoreCase)
            || n.StartsWith(SimulatorPrefix, StringComparison.OrdinalIgnoreCase)) return ReceiptNumberKind.Training;
        return ReceiptNumberKind.Fiscal;
    }

    public static bool IsFiscal(string? receiptNo) => Classify(receiptNo) == ReceiptNumberKind.Fiscal;

    /// <summary>Fiş numarası satırının etiketi.</summary>
    public static string NumberLabel(string? receiptNo) => Classify(receiptNo) switch
    {
        ReceiptNumberKind.Information => "Bilgi fişi no:",
        ReceiptNumberKind.Training    => "Eğitim fişi no:",
        _                             => "Mali fiş no:",
    };
}
