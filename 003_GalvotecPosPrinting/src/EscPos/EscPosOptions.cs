namespace Galvotec.Pos.Printing.EscPos;

/// <summary>
/// GS ! n karakter büyütmesi: üst yarım bayt genişlik, alt yarım bayt yükseklik çarpanı.
/// </summary>
[Flags]
public enum TextSize
{
    Normal = 0x00,
    DoubleHeight = 0x01,
    DoubleWidth = 0x10,
    Double = DoubleWidth | DoubleHeight,
}

/// <summary>QR hata düzeltme seviyesi; GS ( k fn 69'un n değeri (48–51).</summary>
public enum QrErrorLevel
{
    L = 48,
    M = 49,
    Q = 50,
    H = 51,
}

/// <summary>Desteklenen 1D barkod türleri (GS k biçim B).</summary>
public enum BarcodeType
{
    Code128,
    Ean13,
    Code39,
}

/// <summary>Okunur metnin (HRI) konumu; GS H n'nin n değeri.</summary>
public enum BarcodeHriPosition
{
    None = 0,
    Above = 1,
    Below = 2,
    Both = 3,
}
