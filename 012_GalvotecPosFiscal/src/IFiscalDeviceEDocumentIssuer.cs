namespace Galvotec.Pos.Fiscal;

/// <summary>
/// İşaret sözleşmesi: e-Fatura/e-Arşiv belgesini cihazın kendisi keser (müşteri bilgisi satışla
/// gönderilir), POS ayrıca e-belge sağlayıcısına gitmez.
/// </summary>
public interface IFiscalDeviceEDocumentIssuer
{
}
