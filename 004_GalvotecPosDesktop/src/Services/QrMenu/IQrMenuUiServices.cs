using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>What the QR menu screens ask of the system (shell, clipboard, files, PDF).</summary>
public interface IQrMenuUiServices
{
    void OpenUrl(string url);

    bool CopyText(string text);

    Task WriteFileAsync(string path, byte[] bytes, CancellationToken ct);

    Task<byte[]> ReadFileAsync(string path, CancellationToken ct);

    byte[] CreateCardsPdf(IReadOnlyList<QrCardItem> items, QrCardBranding brand, QrCardLayout layout);
}
