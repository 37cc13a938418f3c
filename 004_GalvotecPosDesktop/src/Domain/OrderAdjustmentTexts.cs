namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// İkram ve indirim geri almanın pencere ve onay metinleri
/// </summary>
public static class OrderAdjustmentTexts
{
    public const string RemoveComp = "İkramı kaldır";
    public const string RemoveDiscount = "İndirimi kaldır";
    public const string RemoveOrderDiscount = "Adisyon indirimini kaldır";

    /// <summary>Servis ücreti yüzde olarak girilir; 0 kapatır, 100'ü geçemez</summary>
    public const string ServiceCharge = "Servis ücreti";
    /// <summary>
    /// {0} is the percentage, valid from 0 to 100; entering 0 removes the charge.
    /// </summary>
    public const string ServiceChargeFormat = "Servis ücreti (%{0})";
    public const string ServiceChargeHint = "Yüzde olarak yazın. 0 yazarsanız servis ücreti kalkar.";
    public const string ServiceChargeInvalid = "Servis ücreti yüzde 0 ile 100 arasında olmalı.";

    public const string RemoveCompApprovalFormat = "{0} ikramını kaldırma";
    public const string RemoveDiscountApprovalFormat = "{0} indirimini kaldırma";

    public const string ReprintKitchen = "Mutfak fişini yeniden bas";
    public const string ReprintKitchenDone = "Mutfak fişi yeniden gönderildi.";

    /// <summary>Paket sipariş fişi basıldıktan sonra tutar değişince</summary>
    public const string DeliveryTicketStale = "Paket fişini yeniden basın: tutar değişti, kuryedeki fiş eski.";
    public const string DeliveryTicketReprint = "Paket fişini yeniden bas";
    public const string DeliveryTicketReprintDone = "Paket fişi yeniden basıldı.";

    /// <summary>{0} = rezervasyon saati, {1} = rezervasyon sahibinin adı</summary>
    public const string ReservedMoveWarningFormat = "Bu masa {0}'da {1} adına rezerve, adisyon yine de taşınsın mı?";
    public const string ReservedMoveApproval = "Rezervasyonlu masaya taşı";

    /// <summary>Yazdırma kuyruğu: bekleyen ya da hatalı iş seçilip yeniden denenir</summary>
    public const string PrintQueue = "Yazdırma kuyruğu";
    public const string PrintQueuePick = "Yazdırma kuyruğu: yeniden denemek için seçin";
    public const string PrintQueueEmpty = "Bekleyen ya da hatalı yazdırma işi yok.";
}
