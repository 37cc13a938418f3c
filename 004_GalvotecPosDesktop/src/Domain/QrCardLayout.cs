namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Masa QR kartlarının sayfa düzeni: A6'da sayfa başına bir kart ya da A4'te dört kart.</summary>
public enum QrCardLayout
{
    A6,
    A4FourUp
}
