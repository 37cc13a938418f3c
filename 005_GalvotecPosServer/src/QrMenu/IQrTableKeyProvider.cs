/*
 * Supplies raw key bytes for QR tables as a byte array.
 */
namespace Galvotec.Pos.Server.QrMenu;

public interface IQrTableKeyProvider
{
    byte[] GetKey();
}
