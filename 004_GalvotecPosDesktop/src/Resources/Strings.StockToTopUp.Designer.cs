namespace Galvotec.Pos.Desktop.Resources {
    public partial class Strings {

        /// <summary>
        ///   Looks up a localized string similar to Arayan istasyon.
        /// </summary>
        public static string Stk_StationHint {
            get {
                return ResourceManager.GetString("Stk_StationHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stok birimi.
        /// </summary>
        public static string Stk_StockUnit {
            get {
                return ResourceManager.GetString("Stk_StockUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tedarikçi kartı.
        /// </summary>
        public static string Stk_SupplierCard {
            get {
                return ResourceManager.GetString("Stk_SupplierCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vergi numarası denetim basamağı tutmuyor.
        /// </summary>
        public static string Stk_TaxChecksum {
            get {
                return ResourceManager.GetString("Stk_TaxChecksum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vergi numarası 10 haneli olmalı; TC için 11 haneli.
        /// </summary>
        public static string Stk_TaxFormat {
            get {
                return ResourceManager.GetString("Stk_TaxFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vergi numarası.
        /// </summary>
        public static string Stk_TaxNumber {
            get {
                return ResourceManager.GetString("Stk_TaxNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stok &amp; Depo.
        /// </summary>
        public static string Stk_Title {
            get {
                return ResourceManager.GetString("Stk_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Son kullanma tarihi takip edilen.
        /// </summary>
        public static string Stk_TracksExpiry {
            get {
                return ResourceManager.GetString("Stk_TracksExpiry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SKT takip.
        /// </summary>
        public static string Stk_TracksExpiryShort {
            get {
                return ResourceManager.GetString("Stk_TracksExpiryShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu stok kaleminin fiş satırlarında kullanıldı; birim değiştirilemez.
        /// </summary>
        public static string Stk_UnitLocked {
            get {
                return ResourceManager.GetString("Stk_UnitLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Depo kartı.
        /// </summary>
        public static string Stk_WarehouseCard {
            get {
                return ResourceManager.GetString("Stk_WarehouseCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to iptal.
        /// </summary>
        public static string StockDocumentStatus_Cancelled {
            get {
                return ResourceManager.GetString("StockDocumentStatus_Cancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to beklemede.
        /// </summary>
        public static string StockDocumentStatus_Pending {
            get {
                return ResourceManager.GetString("StockDocumentStatus_Pending", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to işlendi.
        /// </summary>
        public static string StockDocumentStatus_Posted {
            get {
                return ResourceManager.GetString("StockDocumentStatus_Posted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to geri alındı.
        /// </summary>
        public static string StockDocumentStatus_Reversed {
            get {
                return ResourceManager.GetString("StockDocumentStatus_Reversed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şube Giriş.
        /// </summary>
        public static string StockDocumentType_BranchTransferIn {
            get {
                return ResourceManager.GetString("StockDocumentType_BranchTransferIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şube Çıkış.
        /// </summary>
        public static string StockDocumentType_BranchTransferOut {
            get {
                return ResourceManager.GetString("StockDocumentType_BranchTransferOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sayım Düzeltme.
        /// </summary>
        public static string StockDocumentType_Count {
            get {
                return ResourceManager.GetString("StockDocumentType_Count", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Açılış Stoğu.
        /// </summary>
        public static string StockDocumentType_Opening {
            get {
                return ResourceManager.GetString("StockDocumentType_Opening", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satınalma.
        /// </summary>
        public static string StockDocumentType_Purchase {
            get {
                return ResourceManager.GetString("StockDocumentType_Purchase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tedarikçi İadesi.
        /// </summary>
        public static string StockDocumentType_SupplierReturn {
            get {
                return ResourceManager.GetString("StockDocumentType_SupplierReturn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Depo Transferi.
        /// </summary>
        public static string StockDocumentType_Transfer {
            get {
                return ResourceManager.GetString("StockDocumentType_Transfer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zayi.
        /// </summary>
        public static string StockDocumentType_Waste {
            get {
                return ResourceManager.GetString("StockDocumentType_Waste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hammadde.
        /// </summary>
        public static string StockItemKind_RawMaterial {
            get {
                return ResourceManager.GetString("StockItemKind_RawMaterial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to olduğu gibi satılan.
        /// </summary>
        public static string StockItemKind_Resale {
            get {
                return ResourceManager.GetString("StockItemKind_Resale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to yarı mamul.
        /// </summary>
        public static string StockItemKind_SemiFinished {
            get {
                return ResourceManager.GetString("StockItemKind_SemiFinished", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Azaldı.
        /// </summary>
        public static string StockLevelStatus_Low {
            get {
                return ResourceManager.GetString("StockLevelStatus_Low", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Var.
        /// </summary>
        public static string StockLevelStatus_Ok {
            get {
                return ResourceManager.GetString("StockLevelStatus_Ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bitti.
        /// </summary>
        public static string StockLevelStatus_Out {
            get {
                return ResourceManager.GetString("StockLevelStatus_Out", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şube Giriş.
        /// </summary>
        public static string StockMovementType_BranchTransferIn {
            get {
                return ResourceManager.GetString("StockMovementType_BranchTransferIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şube Çıkış.
        /// </summary>
        public static string StockMovementType_BranchTransferOut {
            get {
                return ResourceManager.GetString("StockMovementType_BranchTransferOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İkram.
        /// </summary>
        public static string StockMovementType_Comp {
            get {
                return ResourceManager.GetString("StockMovementType_Comp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sayım Düzeltme.
        /// </summary>
        public static string StockMovementType_CountAdjustment {
            get {
                return ResourceManager.GetString("StockMovementType_CountAdjustment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Açılış Stoğu.
        /// </summary>
        public static string StockMovementType_Opening {
            get {
                return ResourceManager.GetString("StockMovementType_Opening", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satınalma.
        /// </summary>
        public static string StockMovementType_Purchase {
            get {
                return ResourceManager.GetString("StockMovementType_Purchase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satış.
        /// </summary>
        public static string StockMovementType_Sale {
            get {
                return ResourceManager.GetString("StockMovementType_Sale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tedarikçi İadesi.
        /// </summary>
        public static string StockMovementType_SupplierReturn {
            get {
                return ResourceManager.GetString("StockMovementType_SupplierReturn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transfer Giriş.
        /// </summary>
        public static string StockMovementType_TransferIn {
            get {
                return ResourceManager.GetString("StockMovementType_TransferIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transfer Çıkış.
        /// </summary>
        public static string StockMovementType_TransferOut {
            get {
                return ResourceManager.GetString("StockMovementType_TransferOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zayi İptali.
        /// </summary>
        public static string StockMovementType_VoidWaste {
            get {
                return ResourceManager.GetString("StockMovementType_VoidWaste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zayi.
        /// </summary>
        public static string StockMovementType_Waste {
            get {
                return ResourceManager.GetString("StockMovementType_Waste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hesap İstendi.
        /// </summary>
        public static string TableStatus_BillRequested {
            get {
                return ResourceManager.GetString("TableStatus_BillRequested", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Boş.
        /// </summary>
        public static string TableStatus_Empty {
            get {
                return ResourceManager.GetString("TableStatus_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dolu.
        /// </summary>
        public static string TableStatus_Occupied {
            get {
                return ResourceManager.GetString("TableStatus_Occupied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rezerve.
        /// </summary>
        public static string TableStatus_Reserved {
            get {
                return ResourceManager.GetString("TableStatus_Reserved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İptali Onayla.
        /// </summary>
        public static string Void_ApprovalAction {
            get {
                return ResourceManager.GetString("Void_ApprovalAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu ürün daha önce REST’e gönderildiği için mutfak/bar ekranından silinmez — yine de iptal edilsin mi?.
        /// </summary>
        public static string Void_ConfirmUnsent {
            get {
                return ResourceManager.GetString("Void_ConfirmUnsent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İptal edildi (sebep: {reason}).
        /// </summary>
        public static string Void_Done {
            get {
                return ResourceManager.GetString("Void_Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kaç tabak iptal ediliyor?.
        /// </summary>
        public static string Void_QuantityHint {
            get {
                return ResourceManager.GetString("Void_QuantityHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Miktar.
        /// </summary>
        public static string Void_QuantityTitle {
            get {
                return ResourceManager.GetString("Void_QuantityTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sebep değiştirildi → {to}.
        /// </summary>
        public static string Void_ReasonChanged {
            get {
                return ResourceManager.GetString("Void_ReasonChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ürün bitti.
        /// </summary>
        public static string Void_ReasonOut {
            get {
                return ResourceManager.GetString("Void_ReasonOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yemek kalitesi.
        /// </summary>
        public static string Void_ReasonQuality {
            get {
                return ResourceManager.GetString("Void_ReasonQuality", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İptal sebebi.
        /// </summary>
        public static string Void_ReasonTitle {
            get {
                return ResourceManager.GetString("Void_ReasonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bekleme süresi fazla.
        /// </summary>
        public static string Void_ReasonWait {
            get {
                return ResourceManager.GetString("Void_ReasonWait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yanlış giriş.
        /// </summary>
        public static string Void_ReasonWrong {
            get {
                return ResourceManager.GetString("Void_ReasonWrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ürün iptali.
        /// </summary>
        public static string Void_Title {
            get {
                return ResourceManager.GetString("Void_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bar.
        /// </summary>
        public static string WarehouseKind_Bar {
            get {
                return ResourceManager.GetString("WarehouseKind_Bar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mutfak.
        /// </summary>
        public static string WarehouseKind_Kitchen {
            get {
                return ResourceManager.GetString("WarehouseKind_Kitchen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Merkez Depo.
        /// </summary>
        public static string WarehouseKind_Main {
            get {
                return ResourceManager.GetString("WarehouseKind_Main", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diğer.
        /// </summary>
        public static string WarehouseKind_Other {
            get {
                return ResourceManager.GetString("WarehouseKind_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hasarlı / Kırık.
        /// </summary>
        public static string WasteReason_Damaged {
            get {
                return ResourceManager.GetString("WasteReason_Damaged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Skt Geçti.
        /// </summary>
        public static string WasteReason_Expired {
            get {
                return ResourceManager.GetString("WasteReason_Expired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diğer.
        /// </summary>
        public static string WasteReason_Other {
            get {
                return ResourceManager.GetString("WasteReason_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hazırlık Sırasında.
        /// </summary>
        public static string WasteReason_Preparation {
            get {
                return ResourceManager.GetString("WasteReason_Preparation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bozuldu.
        /// </summary>
        public static string WasteReason_Spoiled {
            get {
                return ResourceManager.GetString("WasteReason_Spoiled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Personel Yemeği.
        /// </summary>
        public static string WasteReason_StaffMeal {
            get {
                return ResourceManager.GetString("WasteReason_StaffMeal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sırada.
        /// </summary>
        public static string Okc_WaitJob {
            get {
                return ResourceManager.GetString("Okc_WaitJob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hazırlanıyor.
        /// </summary>
        public static string Okc_PhasePreparing {
            get {
                return ResourceManager.GetString("Okc_PhasePreparing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yazdırılıyor.
        /// </summary>
        public static string Okc_PhasePrinting {
            get {
                return ResourceManager.GetString("Okc_PhasePrinting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kart bekleniyor.
        /// </summary>
        public static string Okc_PhaseCard {
            get {
                return ResourceManager.GetString("Okc_PhaseCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tamamlandı.
        /// </summary>
        public static string Okc_PhaseDone {
            get {
                return ResourceManager.GetString("Okc_PhaseDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elektronik ödeme cihazı · {pid}.
        /// </summary>
        public static string Okc_PhaseEnded {
            get {
                return ResourceManager.GetString("Okc_PhaseEnded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ödeme hâlâ cihazda yapılıyor. Fişi şimdi tamamlarsanız para alınsa bile POS’a düşmez — fiş «Ödenmedi» kalır, kasaya yansımaz.
        /// </summary>
        public static string Okc_StillRunning {
            get {
                return ResourceManager.GetString("Okc_StillRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elektronik ödeme cihazı başka bir bilgisayarda açık. Bu oturum bağlanmadı — müşteriden başka cihazda ödeme alınmadan önce onu kapatın ya da bu kurulumu Ayarlar’dan seçin.
        /// </summary>
        public static string Okc_OtherDevice {
            get {
                return ResourceManager.GetString("Okc_OtherDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Önceki fiş henüz yazdırılıyor.
        /// </summary>
        public static string Error_FiscalInProgress {
            get {
                return ResourceManager.GetString("Error_FiscalInProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Program sürümü: {version}.
        /// </summary>
        public static string Help_ProgramVersion {
            get {
                return ResourceManager.GetString("Help_ProgramVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Para birimi (₺ / $ / €).
        /// </summary>
        public static string FirstSetup_Currency {
            get {
                return ResourceManager.GetString("FirstSetup_Currency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Varsayılan KDV.
        /// </summary>
        public static string FirstSetup_DefaultTax {
            get {
                return ResourceManager.GetString("FirstSetup_DefaultTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifrelenmiş yedek şifresini mutlaka not edin — kaybolursa yedek geri alınamaz.
        /// </summary>
        public static string FirstSetup_PassphraseWarning {
            get {
                return ResourceManager.GetString("FirstSetup_PassphraseWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yedek şifresi.
        /// </summary>
        public static string FirstSetup_Passphrase {
            get {
                return ResourceManager.GetString("FirstSetup_Passphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yedek şifresi en az 6 karakter olmalı.
        /// </summary>
        public static string FirstSetup_PassphraseShort {
            get {
                return ResourceManager.GetString("FirstSetup_PassphraseShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yedek şifreleri eşleşmiyor.
        /// </summary>
        public static string FirstSetup_PassphraseMismatch {
            get {
                return ResourceManager.GetString("FirstSetup_PassphraseMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Para birimi ₺, $ veya € olmalı.
        /// </summary>
        public static string FirstSetup_CurrencyInvalid {
            get {
                return ResourceManager.GetString("FirstSetup_CurrencyInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yedek şifresini değiştir.
        /// </summary>
        public static string Bkp_ChangePassphrase {
            get {
                return ResourceManager.GetString("Bkp_ChangePassphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifrelenmiş yedekler için şifre belirle.
        /// </summary>
        public static string Bkp_SetPassphrase {
            get {
                return ResourceManager.GetString("Bkp_SetPassphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mevcut yedek şifresi.
        /// </summary>
        public static string Bkp_CurrentPassphrase {
            get {
                return ResourceManager.GetString("Bkp_CurrentPassphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni yedek şifresi.
        /// </summary>
        public static string Bkp_NewPassphrase {
            get {
                return ResourceManager.GetString("Bkp_NewPassphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni şifre (tekrar).
        /// </summary>
        public static string Bkp_ConfirmPassphrase {
            get {
                return ResourceManager.GetString("Bkp_ConfirmPassphrase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifreyi silmek için her ikisini de boş bırakıp kaydedin. Şifreyle alınmış önceki yedekleri açabilmek için mevcut şifreyi girin.
        /// </summary>
        public static string Bkp_PassphraseChangeHint {
            get {
                return ResourceManager.GetString("Bkp_PassphraseChangeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yedek şifresi güncellendi.
        /// </summary>
        public static string Bkp_PassphraseChanged {
            get {
                return ResourceManager.GetString("Bkp_PassphraseChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni şifreler eşleşmiyor.
        /// </summary>
        public static string Bkp_PassphraseMismatch {
            get {
                return ResourceManager.GetString("Bkp_PassphraseMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifre değiştirmek için mevcut şifreyi girin.
        /// </summary>
        public static string Bkp_PassphraseCurrentRequired {
            get {
                return ResourceManager.GetString("Bkp_PassphraseCurrentRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifre ayarlı.
        /// </summary>
        public static string Bkp_PassphraseIsSet {
            get {
                return ResourceManager.GetString("Bkp_PassphraseIsSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şifre henüz ayarlı değil.
        /// </summary>
        public static string Bkp_PassphraseNotSet {
            get {
                return ResourceManager.GetString("Bkp_PassphraseNotSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kuryeler.
        /// </summary>
        public static string Cour_Title {
            get {
                return ResourceManager.GetString("Cour_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni kurye.
        /// </summary>
        public static string Cour_New {
            get {
                return ResourceManager.GetString("Cour_New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kurye adı*.
        /// </summary>
        public static string Cour_Name {
            get {
                return ResourceManager.GetString("Cour_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Telefon (opsiyonel).
        /// </summary>
        public static string Cour_Phone {
            get {
                return ResourceManager.GetString("Cour_Phone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to boş bırakılabilir.
        /// </summary>
        public static string Cour_PhoneHint {
            get {
                return ResourceManager.GetString("Cour_PhoneHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Araç tipi.
        /// </summary>
        public static string Cour_Vehicle {
            get {
                return ResourceManager.GetString("Cour_Vehicle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aktif.
        /// </summary>
        public static string Cour_Active {
            get {
                return ResourceManager.GetString("Cour_Active", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pasife Al.
        /// </summary>
        public static string Cour_Deactivate {
            get {
                return ResourceManager.GetString("Cour_Deactivate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu kurye {n} aktif siparişe atanmış — pasifleştirirseniz bu teslimatlarda boş kalır, yine de pasife alınsın mı?.
        /// </summary>
        public static string Cour_ActiveOrders {
            get {
                return ResourceManager.GetString("Cour_ActiveOrders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kurye adı boş olamaz.
        /// </summary>
        public static string Cour_NameRequired {
            get {
                return ResourceManager.GetString("Cour_NameRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Telefon yalnızca rakam/boşluk/+/-/( )’dan oluşmalı.
        /// </summary>
        public static string Cour_PhoneInvalid {
            get {
                return ResourceManager.GetString("Cour_PhoneInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kurye kaydedildi.
        /// </summary>
        public static string Cour_Saved {
            get {
                return ResourceManager.GetString("Cour_Saved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kurye pasife alındı.
        /// </summary>
        public static string Cour_Deactivated {
            get {
                return ResourceManager.GetString("Cour_Deactivated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to «{name}» pasife alınsın mı? Pasif kuryeler teslimat atama listesinde görünmez (geçmiş atamalar korunur).
        /// </summary>
        public static string Cour_ConfirmDeactivate {
            get {
                return ResourceManager.GetString("Cour_ConfirmDeactivate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Telefon.
        /// </summary>
        public static string Cour_ColPhone {
            get {
                return ResourceManager.GetString("Cour_ColPhone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Araç.
        /// </summary>
        public static string Cour_ColVehicle {
            get {
                return ResourceManager.GetString("Cour_ColVehicle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Motosiklet.
        /// </summary>
        public static string CourierVehicleType_Motorcycle {
            get {
                return ResourceManager.GetString("CourierVehicleType_Motorcycle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bisiklet.
        /// </summary>
        public static string CourierVehicleType_Bicycle {
            get {
                return ResourceManager.GetString("CourierVehicleType_Bicycle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Araba.
        /// </summary>
        public static string CourierVehicleType_Car {
            get {
                return ResourceManager.GetString("CourierVehicleType_Car", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yaya.
        /// </summary>
        public static string CourierVehicleType_OnFoot {
            get {
                return ResourceManager.GetString("CourierVehicleType_OnFoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diğer.
        /// </summary>
        public static string CourierVehicleType_Other {
            get {
                return ResourceManager.GetString("CourierVehicleType_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ürün ve Stok İçe Aktarma.
        /// </summary>
        public static string Imp_Title {
            get {
                return ResourceManager.GetString("Imp_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İçe aktarılacak veri türü.
        /// </summary>
        public static string Imp_Kind {
            get {
                return ResourceManager.GetString("Imp_Kind", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ürünler.
        /// </summary>
        public static string ImportKind_Products {
            get {
                return ResourceManager.GetString("ImportKind_Products", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stok kalemleri.
        /// </summary>
        public static string ImportKind_StockItems {
            get {
                return ResourceManager.GetString("ImportKind_StockItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reçeteler.
        /// </summary>
        public static string ImportKind_Recipes {
            get {
                return ResourceManager.GetString("ImportKind_Recipes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Excel şablonunu kaydet….
        /// </summary>
        public static string Imp_Template {
            get {
                return ResourceManager.GetString("Imp_Template", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şablon kaydedildi → .
        /// </summary>
        public static string Imp_TemplateSaved {
            get {
                return ResourceManager.GetString("Imp_TemplateSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dosya seç ve incele….
        /// </summary>
        public static string Imp_PickFile {
            get {
                return ResourceManager.GetString("Imp_PickFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ürünleri aktar → Reçeteleri aktar → Stok kalemlerini aktar.
        /// </summary>
        public static string Imp_Steps {
            get {
                return ResourceManager.GetString("Imp_Steps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {n} satır uygulanıyor… ({a} yeni, {u} güncelleme).
        /// </summary>
        public static string Imp_Apply {
            get {
                return ResourceManager.GetString("Imp_Apply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toplam {n} satır — {a} yeni, {u} güncelleme, {s} değişmez, {e} hatalı. Geçerli {v} satır uygulanır; hatalı satırlar olduğu gibi geçilir.
        /// </summary>
        public static string Imp_Summary {
            get {
                return ResourceManager.GetString("Imp_Summary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {n} hatalı satır var — yine de içe aktarmadan geçilsin mi?.
        /// </summary>
        public static string Imp_ConfirmSkip {
            get {
                return ResourceManager.GetString("Imp_ConfirmSkip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {name} verisi içe aktarılsın mı? Uygulanmadan önce satırlar satır satır denetlendi — her form kendi kurallarıyla korunur, uygulama bir ders olarak günlüğe yazılır.
        /// </summary>
        public static string Imp_Confirm {
            get {
                return ResourceManager.GetString("Imp_Confirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {a} yeni, {u} güncelleme uygulandı; {e} satır hatalı olduğundan geçildi (sonuç ekranı ve hatalar.txt’de).
        /// </summary>
        public static string Imp_Done {
            get {
                return ResourceManager.GetString("Imp_Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uygulanacak geçerli satır bulunmuyor.
        /// </summary>
        public static string Imp_NothingToApply {
            get {
                return ResourceManager.GetString("Imp_NothingToApply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dosya çok büyük (satır sınırı aşıldı) — en fazla {n} satır kabul edilir.
        /// </summary>
        public static string Imp_FileTooLarge {
            get {
                return ResourceManager.GetString("Imp_FileTooLarge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Satır.
        /// </summary>
        public static string Imp_ColRow {
            get {
                return ResourceManager.GetString("Imp_ColRow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İşlem.
        /// </summary>
        public static string Imp_ColAction {
            get {
                return ResourceManager.GetString("Imp_ColAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Anahtar.
        /// </summary>
        public static string Imp_ColKey {
            get {
                return ResourceManager.GetString("Imp_ColKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ayrıntı.
        /// </summary>
        public static string Imp_ColDetail {
            get {
                return ResourceManager.GetString("Imp_ColDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni.
        /// </summary>
        public static string ImportRowAction_Add {
            get {
                return ResourceManager.GetString("ImportRowAction_Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Güncelleme.
        /// </summary>
        public static string ImportRowAction_Update {
            get {
                return ResourceManager.GetString("ImportRowAction_Update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Değişmez.
        /// </summary>
        public static string ImportRowAction_Unchanged {
            get {
                return ResourceManager.GetString("ImportRowAction_Unchanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hatalı.
        /// </summary>
        public static string ImportRowAction_Error {
            get {
                return ResourceManager.GetString("ImportRowAction_Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to İçe aktarma su an başka bir işlemde kilitli — bittikten sonra yeniden deneyin.
        /// </summary>
        public static string Imp_Locked {
            get {
                return ResourceManager.GetString("Imp_Locked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Excel.
        /// </summary>
        public static string Imp_FileFilter {
            get {
                return ResourceManager.GetString("Imp_FileFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SKT: {item} — son {date} ({days}).
        /// </summary>
        public static string Notif_StockExpiry {
            get {
                return ResourceManager.GetString("Notif_StockExpiry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Son kullanma tarihi geçmiş.
        /// </summary>
        public static string Notif_StockExpiryExpired {
            get {
                return ResourceManager.GetString("Notif_StockExpiryExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mutfak/Bar istasyonu {n} dakikadır yanıt vermiyor — ağ ya da uygulama sorunu olabilir.
        /// </summary>
        public static string Notif_RelayStuckSince {
            get {
                return ResourceManager.GetString("Notif_RelayStuckSince", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bekleyen not var{targets} — işlenmedi.
        /// </summary>
        public static string Br_PendingNote {
            get {
                return ResourceManager.GetString("Br_PendingNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to : {names}.
        /// </summary>
        public static string Br_PendingTargets {
            get {
                return ResourceManager.GetString("Br_PendingTargets", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to tüm şubelere.
        /// </summary>
        public static string Br_PendingAllBranches {
            get {
                return ResourceManager.GetString("Br_PendingAllBranches", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Henüz {n} işlem var — dönemin sonuna inmek için «Daha Fazla Göster» ile devam edin..
        /// </summary>
        public static string Acc_StatementHasMore {
            get {
                return ResourceManager.GetString("Acc_StatementHasMore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sürüm uyumsuz — sayfa düzeni eksik gösterilebilir.
        /// </summary>
        public static string Help_VersionMismatch {
            get {
                return ResourceManager.GetString("Help_VersionMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu bilgisayardaki GALVOTEC POS, yardım dosyalarından DAHA ESKİ bir sürüm (bu sayfa: {page}; yüklü yardım: {version}). Masaüstü çalışmaya devam eder — ama eski bir arayüz yeni yardım sayfalarını eksik ya da şaşık gösterebilir. Sürümler arasında her zaman yüklediğiniz pakette gelen uygulamayla çalışın..
        /// </summary>
        public static string Help_VersionMismatchText {
            get {
                return ResourceManager.GetString("Help_VersionMismatchText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sadece hatalı satırları göster.
        /// </summary>
        public static string Imp_ErrorsOnly {
            get {
                return ResourceManager.GetString("Imp_ErrorsOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye Yükle.
        /// </summary>
        public static string TopUp_Button {
            get {
                return ResourceManager.GetString("TopUp_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye Yükle (Kartlı Ödeme).
        /// </summary>
        public static string TopUp_Title {
            get {
                return ResourceManager.GetString("TopUp_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cüzdan Hareketleri.
        /// </summary>
        public static string TopUp_ListButton {
            get {
                return ResourceManager.GetString("TopUp_ListButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye Yüklemeleri.
        /// </summary>
        public static string TopUp_ListTitle {
            get {
                return ResourceManager.GetString("TopUp_ListTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye yükleme kapalı (Modüller — Üye dolumu için lisanslı bir paket gerekir).
        /// </summary>
        public static string TopUp_Lock_ModuleCaption {
            get {
                return ResourceManager.GetString("TopUp_Lock_ModuleCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lisanslı pakette Üye dolumu yok. Dolum ücretli bir pakette açılır — Ayarlar’daki Modüller ekranı paket numarasını ve fiyatı gösterir (şimdilik kartlı dolumun yolu bu; nakit dolum artık sipariş paneli üzerinden siparişe bakiye yüklemeyle yapılıyor).
        /// </summary>
        public static string TopUp_Lock_ModuleBody {
            get {
                return ResourceManager.GetString("TopUp_Lock_ModuleBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye yükleme henüz kurulmamış.
        /// </summary>
        public static string TopUp_Lock_NotConfiguredCaption {
            get {
                return ResourceManager.GetString("TopUp_Lock_NotConfiguredCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dolum kartlı — Ayarlar → Bağlantılar’daki «Bakiye Yükleme (Kartlı)» cihaz paneli doldurulmamış. Önce bağlantının açık ve doğru olduğundan emin olun, kaydı Bakiye Yükleme sayfasında «Bağlantı Kontrol» ile doğrulayın — o sayfa (bağlantı saklı iken) tekrar canlılığı derler ve kilidi açar.
        /// </summary>
        public static string TopUp_Lock_NotConfiguredBody {
            get {
                return ResourceManager.GetString("TopUp_Lock_NotConfiguredBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye yükleme devre dışı.
        /// </summary>
        public static string TopUp_Lock_OfflineCaption {
            get {
                return ResourceManager.GetString("TopUp_Lock_OfflineCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cihaz ağda değil — Üye dolumu yalnızca çevrim içiyken çalışır.
        /// </summary>
        public static string TopUp_Lock_OfflineBody {
            get {
                return ResourceManager.GetString("TopUp_Lock_OfflineBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye yükleme şubede kapalı.
        /// </summary>
        public static string TopUp_Lock_DisabledCaption {
            get {
                return ResourceManager.GetString("TopUp_Lock_DisabledCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum yetkisi olan, müşteri hareketi izni (Ayarlar → Roller ve Yetkiler) bulunan bir şef Ayarlar → Müşteriler’den Bakiye Yükleme kutucuğunu işaretlemeli.
        /// </summary>
        public static string TopUp_Lock_DisabledBody {
            get {
                return ResourceManager.GetString("TopUp_Lock_DisabledBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Modüllere Git.
        /// </summary>
        public static string TopUp_GoModules {
            get {
                return ResourceManager.GetString("TopUp_GoModules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bağlantılara Git.
        /// </summary>
        public static string TopUp_GoConnections {
            get {
                return ResourceManager.GetString("TopUp_GoConnections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dolum tutarı.
        /// </summary>
        public static string TopUp_AmountLabel {
            get {
                return ResourceManager.GetString("TopUp_AmountLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ödeme yöntemi:.
        /// </summary>
        public static string TopUp_Method {
            get {
                return ResourceManager.GetString("TopUp_Method", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit.
        /// </summary>
        public static string TopUp_MethodCash {
            get {
                return ResourceManager.GetString("TopUp_MethodCash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kartlı.
        /// </summary>
        public static string TopUp_MethodCard {
            get {
                return ResourceManager.GetString("TopUp_MethodCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up the localized text for the top-up amount limits.
        /// </summary>
        public static string TopUp_Limits {
            get {
                return ResourceManager.GetString("TopUp_Limits", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tutar {min} – {max} aralığında olmalı.
        /// </summary>
        public static string TopUp_AmountRange {
            get {
                return ResourceManager.GetString("TopUp_AmountRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu üye dolumu nakit açık (ödeme yalnızca okunan kart kodu üzerinden yapılır — sakın «Bakiye Yükle» dediğinizde elden nakit aldığınızı zannedip müşteriden para vermesini beklemeyin). Elden kasa hareketi için nakit dolum yetkili şef PIN’i ister.
        /// </summary>
        public static string TopUp_CardDisabled {
            get {
                return ResourceManager.GetString("TopUp_CardDisabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum için önce kasayı açın — kasa yokken elden hareket yapılamaz.
        /// </summary>
        public static string TopUp_CashSessionNeeded {
            get {
                return ResourceManager.GetString("TopUp_CashSessionNeeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ödeme Dekontu.
        /// </summary>
        public static string TopUp_SlipTitle {
            get {
                return ResourceManager.GetString("TopUp_SlipTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Müşteri kartını okutun / girin (yalnızca dekont).
        /// </summary>
        public static string TopUp_SlipHint {
            get {
                return ResourceManager.GetString("TopUp_SlipHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolumda müşteri kartı dekont için önerilir.
        /// </summary>
        public static string TopUp_SlipRequired {
            get {
                return ResourceManager.GetString("TopUp_SlipRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit Dolum.
        /// </summary>
        public static string TopUp_ApprovalAction {
            get {
                return ResourceManager.GetString("TopUp_ApprovalAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elden nakit geçirildi; kasa hareketi ve artırılan bakiye için yetkiyi veren şefin PIN’i gerekir.
        /// </summary>
        public static string TopUp_ApprovalNeeded {
            get {
                return ResourceManager.GetString("TopUp_ApprovalNeeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cloud PIN.
        /// </summary>
        public static string TopUp_CloudPinTitle {
            get {
                return ResourceManager.GetString("TopUp_CloudPinTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum yetkili şef PIN’i.
        /// </summary>
        public static string TopUp_CloudPinHint {
            get {
                return ResourceManager.GetString("TopUp_CloudPinHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum işlemini yapan yetkili şef PIN’ini girin.
        /// </summary>
        public static string TopUp_CloudPinHintGeneric {
            get {
                return ResourceManager.GetString("TopUp_CloudPinHintGeneric", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yetki alınmadı — dolum iptal edildi.
        /// </summary>
        public static string TopUp_ApprovalCancelled {
            get {
                return ResourceManager.GetString("TopUp_ApprovalCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alınan Bedel — {amount}.
        /// </summary>
        public static string TopUp_ReceivedTitle {
            get {
                return ResourceManager.GetString("TopUp_ReceivedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum.
        /// </summary>
        public static string TopUp_ReceivedCash {
            get {
                return ResourceManager.GetString("TopUp_ReceivedCash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kartlı dolum (cihaz tahsilatıyla üye bakiyesi artar).
        /// </summary>
        public static string TopUp_ReceivedCard {
            get {
                return ResourceManager.GetString("TopUp_ReceivedCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tahsilatı tamamladığınızda «Tahsilatı Tamamla» seçeneği açılır.
        /// </summary>
        public static string TopUp_ReceivedHint {
            get {
                return ResourceManager.GetString("TopUp_ReceivedHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tahsilatı Tamamla.
        /// </summary>
        public static string TopUp_ReceivedButton {
            get {
                return ResourceManager.GetString("TopUp_ReceivedButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kart · Okutmaya Hazır.
        /// </summary>
        public static string TopUp_ScanTitle {
            get {
                return ResourceManager.GetString("TopUp_ScanTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Okutucuya tam sıra gelince müşterinin üye kartını okutun. Okuyucu kurulmamışsa aşağıya kodu elle yazıp «Oku» butonuyla tamamlayın.
        /// </summary>
        public static string TopUp_ScanHint {
            get {
                return ResourceManager.GetString("TopUp_ScanHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Henüz bakiye yüklenecek kart okunmadı.
        /// </summary>
        public static string TopUp_ScanEmpty {
            get {
                return ResourceManager.GetString("TopUp_ScanEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Oku.
        /// </summary>
        public static string TopUp_ScanRead {
            get {
                return ResourceManager.GetString("TopUp_ScanRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Üye Ara.
        /// </summary>
        public static string TopUp_ScanVerify {
            get {
                return ResourceManager.GetString("TopUp_ScanVerify", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temizle.
        /// </summary>
        public static string TopUp_ScanClear {
            get {
                return ResourceManager.GetString("TopUp_ScanClear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu okuyucunun kart kodları bu kadar kısa değil. Okuyucu kartı numara olarak değil izler/derleme olarak yolluyor olabilir — farklı bir kartı okutun, yine olmazsa sistem yöneticinize haber verin (Ayarlar → Müşteriler’den bakiye yüklenebilen üye arama ekranı da burada yetmeyebilir; çünkü o ekran da aynı uzunlukta kod bekliyor).
        /// </summary>
        public static string TopUp_ScanTooShort {
            get {
                return ResourceManager.GetString("TopUp_ScanTooShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Üye doğrulama.
        /// </summary>
        public static string TopUp_VerifyTitle {
            get {
                return ResourceManager.GetString("TopUp_VerifyTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aşağıdaki dolum bu karta yüklenecek — doğru müşteriye mi aitt?.
        /// </summary>
        public static string TopUp_VerifyAsk {
            get {
                return ResourceManager.GetString("TopUp_VerifyAsk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mevcut bakiyesi: {amount}.
        /// </summary>
        public static string TopUp_VerifyBalance {
            get {
                return ResourceManager.GetString("TopUp_VerifyBalance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yüklenecek tutar: {amount}.
        /// </summary>
        public static string TopUp_VerifyAmount {
            get {
                return ResourceManager.GetString("TopUp_VerifyAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bakiye Yükle.
        /// </summary>
        public static string TopUp_VerifyLoad {
            get {
                return ResourceManager.GetString("TopUp_VerifyLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Başkası (Geri).
        /// </summary>
        public static string TopUp_VerifyOther {
            get {
                return ResourceManager.GetString("TopUp_VerifyOther", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Başa dön (yeni jeton).
        /// </summary>
        public static string TopUp_TokenRetry {
            get {
                return ResourceManager.GetString("TopUp_TokenRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ağ hatası — başa dönüp işlemi yeniden başlatın.
        /// </summary>
        public static string TopUp_OfflineRetry {
            get {
                return ResourceManager.GetString("TopUp_OfflineRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yetki yeniden alınıyor…
        /// </summary>
        public static string TopUp_ApprovalAgain {
            get {
                return ResourceManager.GetString("TopUp_ApprovalAgain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Şef PIN tekrar.
        /// </summary>
        public static string TopUp_PinAgain {
            get {
                return ResourceManager.GetString("TopUp_PinAgain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dolum tamamlanamadı.
        /// </summary>
        public static string TopUp_FailedTitle {
            get {
                return ResourceManager.GetString("TopUp_FailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Geri Dön.
        /// </summary>
        public static string TopUp_FailedReturn {
            get {
                return ResourceManager.GetString("TopUp_FailedReturn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tutarı Değiştir.
        /// </summary>
        public static string TopUp_ChangeAmount {
            get {
                return ResourceManager.GetString("TopUp_ChangeAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dolum Tamamlandı.
        /// </summary>
        public static string TopUp_DoneTitle {
            get {
                return ResourceManager.GetString("TopUp_DoneTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alınan tutar : {amount} (Yöntem: {method}).
        /// </summary>
        public static string TopUp_DoneAmount {
            get {
                return ResourceManager.GetString("TopUp_DoneAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Müşteri: {name}.
        /// </summary>
        public static string TopUp_DoneMember {
            get {
                return ResourceManager.GetString("TopUp_DoneMember", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yeni bakiye: {amount}.
        /// </summary>
        public static string TopUp_DoneBalance {
            get {
                return ResourceManager.GetString("TopUp_DoneBalance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kampanya hediyesi: +{amount} (otomatik ödeme bonusu).
        /// </summary>
        public static string TopUp_DoneBonus {
            get {
                return ResourceManager.GetString("TopUp_DoneBonus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sadakat puanı: +{points} (harcamayla kazanıldı).
        /// </summary>
        public static string TopUp_DonePoints {
            get {
                return ResourceManager.GetString("TopUp_DonePoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fiş: {receipt}.
        /// </summary>
        public static string TopUp_DoneReceipt {
            get {
                return ResourceManager.GetString("TopUp_DoneReceipt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fiş gönderildi — Fiş ekranından ödemeyi alın (bakiye tahsilat tamamlanınca artar).
        /// </summary>
        public static string TopUp_DonePrinted {
            get {
                return ResourceManager.GetString("TopUp_DonePrinted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elden nakit geçti. Fiş çıkarılmadı (satış değil) — nakdi paneldeki SERVİS / KASA GİRİŞİ butonuyla kaydedin (aksi hâlde kasa açığı olarak çıkar).
        /// </summary>
        public static string TopUp_DoneNotPrinted {
            get {
                return ResourceManager.GetString("TopUp_DoneNotPrinted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bu ödeme bakiyeye yansıdı — nakdin kasa hareketi paneldeki SERVİS / KASA GİRİŞİ ile işlenir.
        /// </summary>
        public static string TopUp_DoneCashReminder {
            get {
                return ResourceManager.GetString("TopUp_DoneCashReminder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nakit dolum — makbuz YOŞ: bu satırın KDV’si toplu beyanname PLU satırlarına DAHİL DEĞİL; yasal fiş onun yerine bu makbuzdur..
        /// </summary>
        public static string TopUp_NotFiscalNote {
            get {
                return ResourceManager.GetString("TopUp_NotFiscalNote", resourceCulture);
            }
        }
    }
}
