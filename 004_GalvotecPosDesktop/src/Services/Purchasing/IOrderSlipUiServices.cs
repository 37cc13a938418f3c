using Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Desktop.Services.Purchasing;

/// <summary>What the purchase order slip asks of the system (PDF, file, printer).</summary>
public interface IOrderSlipUiServices
{
    /// <summary>Builds the slip's PDF.</summary>
    byte[] CreatePdf(PurchaseDraftDto slip, byte[]? logo);

    /// <summary>Writes a file.</summary>
    Task WriteFileAsync(string path, byte[] bytes, CancellationToken ct);

    /// <summary>Sends a file to the printer.</summary>
    void Print(string path);

    /// <summary>A path in the slips' temp folder.</summary>
    string TempPath(string fileName);
}
