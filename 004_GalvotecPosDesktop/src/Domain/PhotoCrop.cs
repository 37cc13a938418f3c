namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Fotoğraf kırpma şekli: kare ya da 4:3
/// </summary>
public enum PhotoCrop
{
    /// <summary>
    /// Zero, Square, is the default value of the enum.
    /// </summary>
    Square = 0,
    FourThree = 1,
}
