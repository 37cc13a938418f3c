using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>Draws attention to a new QR table request.</summary>
public interface IQrRequestAlert
{
    void Notify(QrTableRequestKind kind, string tableName);
}
