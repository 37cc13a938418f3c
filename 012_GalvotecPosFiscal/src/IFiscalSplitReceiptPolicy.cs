namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Opsiyonel: CR yeteneği olan adapter'lar ödeme bölünmesine
/// 'Parçayı ayrı satış fişi olarak böl' seçeneği sunuyorsa implement ettirir.
/// POS host, fiskal ödeme yapmadan önce bu interface'e bakarak SplitPartsAsSeparateSales
/// değerini FiscalPaymentRequest'e doldurur.
/// </summary>
public interface IFiscalSplitReceiptPolicy
{
    /// <summary>
    /// The POS host reads this before a fiscal payment and copies it into
    /// FiscalPaymentRequest.SplitPartsAsSeparateSales, so each split part can become its own sale
    /// receipt.
    /// </summary>
    bool SplitPartsAsSeparateSales { get; }
}
