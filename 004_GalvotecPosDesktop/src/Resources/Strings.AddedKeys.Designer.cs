#pragma warning disable 1591

namespace Galvotec.Pos.Desktop.Resources {

    // Keys the code reads that the designer pieces did not declare; looked up like the rest.
    public partial class Strings {

        public static string Rep_Product_CostHidden {
            get {
                return ResourceManager.GetString("Rep_Product_CostHidden", resourceCulture);
            }
        }

        public static string Rep_Product_MatrixNeedOrders {
            get {
                return ResourceManager.GetString("Rep_Product_MatrixNeedOrders", resourceCulture);
            }
        }

        public static string Action_OpenCashRegister {
            get {
                return ResourceManager.GetString("Action_OpenCashRegister", resourceCulture);
            }
        }

        public static string Action_Send {
            get {
                return ResourceManager.GetString("Action_Send", resourceCulture);
            }
        }

        public static string Admin_Category_Added {
            get {
                return ResourceManager.GetString("Admin_Category_Added", resourceCulture);
            }
        }

        public static string Admin_Category_DuplicateName {
            get {
                return ResourceManager.GetString("Admin_Category_DuplicateName", resourceCulture);
            }
        }

        public static string Admin_Category_InUse {
            get {
                return ResourceManager.GetString("Admin_Category_InUse", resourceCulture);
            }
        }

        public static string Admin_Category_Updated {
            get {
                return ResourceManager.GetString("Admin_Category_Updated", resourceCulture);
            }
        }

        public static string CupLabel_AskAlways {
            get {
                return ResourceManager.GetString("CupLabel_AskAlways", resourceCulture);
            }
        }

        public static string CupLabel_AskNever {
            get {
                return ResourceManager.GetString("CupLabel_AskNever", resourceCulture);
            }
        }

        public static string CupLabel_AskTakeAway {
            get {
                return ResourceManager.GetString("CupLabel_AskTakeAway", resourceCulture);
            }
        }

        public static string CupLabel_LangEscPos {
            get {
                return ResourceManager.GetString("CupLabel_LangEscPos", resourceCulture);
            }
        }

        public static string CupLabel_LangTspl {
            get {
                return ResourceManager.GetString("CupLabel_LangTspl", resourceCulture);
            }
        }

        public static string CupLabel_LangZpl {
            get {
                return ResourceManager.GetString("CupLabel_LangZpl", resourceCulture);
            }
        }

        public static string CupLabel_TemplateClassic {
            get {
                return ResourceManager.GetString("CupLabel_TemplateClassic", resourceCulture);
            }
        }

        public static string CupLabel_TemplateModern {
            get {
                return ResourceManager.GetString("CupLabel_TemplateModern", resourceCulture);
            }
        }

        public static string CupLabel_TemplateSimple {
            get {
                return ResourceManager.GetString("CupLabel_TemplateSimple", resourceCulture);
            }
        }

        public static string DemoAccountCollectionNote {
            get {
                return ResourceManager.GetString("DemoAccountCollectionNote", resourceCulture);
            }
        }

        public static string DemoAccountCustomerName {
            get {
                return ResourceManager.GetString("DemoAccountCustomerName", resourceCulture);
            }
        }

        public static string DemoAccountEventNote {
            get {
                return ResourceManager.GetString("DemoAccountEventNote", resourceCulture);
            }
        }

        public static string DemoAccountMealNote {
            get {
                return ResourceManager.GetString("DemoAccountMealNote", resourceCulture);
            }
        }

        public static string DemoAccountOpeningNote {
            get {
                return ResourceManager.GetString("DemoAccountOpeningNote", resourceCulture);
            }
        }

        public static string DemoAdminRecoveryCodeUnavailable {
            get {
                return ResourceManager.GetString("DemoAdminRecoveryCodeUnavailable", resourceCulture);
            }
        }

        public static string DemoBranchHubName {
            get {
                return ResourceManager.GetString("DemoBranchHubName", resourceCulture);
            }
        }

        public static string DemoBranchSyncNote {
            get {
                return ResourceManager.GetString("DemoBranchSyncNote", resourceCulture);
            }
        }

        public static string DemoCloudCertificateRejectedDetail {
            get {
                return ResourceManager.GetString("DemoCloudCertificateRejectedDetail", resourceCulture);
            }
        }

        public static string DemoCloudCodeSent {
            get {
                return ResourceManager.GetString("DemoCloudCodeSent", resourceCulture);
            }
        }

        public static string DemoCloudRecoveryUnavailable {
            get {
                return ResourceManager.GetString("DemoCloudRecoveryUnavailable", resourceCulture);
            }
        }

        public static string DemoFiscalItemAction {
            get {
                return ResourceManager.GetString("DemoFiscalItemAction", resourceCulture);
            }
        }

        public static string DemoFiscalItemDetail {
            get {
                return ResourceManager.GetString("DemoFiscalItemDetail", resourceCulture);
            }
        }

        public static string DemoFiscalNoCandidate {
            get {
                return ResourceManager.GetString("DemoFiscalNoCandidate", resourceCulture);
            }
        }

        public static string DemoFiscalPavoOff {
            get {
                return ResourceManager.GetString("DemoFiscalPavoOff", resourceCulture);
            }
        }

        public static string DemoPinRecoveryEscalationDemo {
            get {
                return ResourceManager.GetString("DemoPinRecoveryEscalationDemo", resourceCulture);
            }
        }

        public static string DemoQrMenuBaseUrl {
            get {
                return ResourceManager.GetString("DemoQrMenuBaseUrl", resourceCulture);
            }
        }

        public static string DemoResendHint {
            get {
                return ResourceManager.GetString("DemoResendHint", resourceCulture);
            }
        }

        public static string DemoSeedKey1 {
            get {
                return ResourceManager.GetString("DemoSeedKey1", resourceCulture);
            }
        }

        public static string DemoSeedKey2 {
            get {
                return ResourceManager.GetString("DemoSeedKey2", resourceCulture);
            }
        }

        public static string DemoSeedKey3 {
            get {
                return ResourceManager.GetString("DemoSeedKey3", resourceCulture);
            }
        }

        public static string DemoSeedKey4 {
            get {
                return ResourceManager.GetString("DemoSeedKey4", resourceCulture);
            }
        }

        public static string DemoSeedKey5 {
            get {
                return ResourceManager.GetString("DemoSeedKey5", resourceCulture);
            }
        }

        public static string DemoSeedNote1 {
            get {
                return ResourceManager.GetString("DemoSeedNote1", resourceCulture);
            }
        }

        public static string DemoSeedNote2 {
            get {
                return ResourceManager.GetString("DemoSeedNote2", resourceCulture);
            }
        }

        public static string DemoSeedNote3 {
            get {
                return ResourceManager.GetString("DemoSeedNote3", resourceCulture);
            }
        }

        public static string DemoSeedUnit1 {
            get {
                return ResourceManager.GetString("DemoSeedUnit1", resourceCulture);
            }
        }

        public static string DemoSeedUnit2 {
            get {
                return ResourceManager.GetString("DemoSeedUnit2", resourceCulture);
            }
        }

        public static string DemoSeedUnit3 {
            get {
                return ResourceManager.GetString("DemoSeedUnit3", resourceCulture);
            }
        }

        public static string DemoUserCashier {
            get {
                return ResourceManager.GetString("DemoUserCashier", resourceCulture);
            }
        }

        public static string DemoUserSales {
            get {
                return ResourceManager.GetString("DemoUserSales", resourceCulture);
            }
        }

        public static string DevicesLicenseExpired {
            get {
                return ResourceManager.GetString("DevicesLicenseExpired", resourceCulture);
            }
        }

        public static string DevicesLicenseRevoked {
            get {
                return ResourceManager.GetString("DevicesLicenseRevoked", resourceCulture);
            }
        }

        public static string Error_ServerUpdateRequired {
            get {
                return ResourceManager.GetString("Error_ServerUpdateRequired", resourceCulture);
            }
        }

        public static string ExecFilterInvalid {
            get {
                return ResourceManager.GetString("ExecFilterInvalid", resourceCulture);
            }
        }

        public static string ExecReportSettingsInvalid {
            get {
                return ResourceManager.GetString("ExecReportSettingsInvalid", resourceCulture);
            }
        }

        public static string Fiscal_PendingSale {
            get {
                return ResourceManager.GetString("Fiscal_PendingSale", resourceCulture);
            }
        }

        public static string FormatDecimal {
            get {
                return ResourceManager.GetString("FormatDecimal", resourceCulture);
            }
        }

        public static string FormatMoney {
            get {
                return ResourceManager.GetString("FormatMoney", resourceCulture);
            }
        }

        public static string Lic_State_Initializing {
            get {
                return ResourceManager.GetString("Lic_State_Initializing", resourceCulture);
            }
        }

        public static string Lic_State_None {
            get {
                return ResourceManager.GetString("Lic_State_None", resourceCulture);
            }
        }

        public static string MealCard_Edenred {
            get {
                return ResourceManager.GetString("MealCard_Edenred", resourceCulture);
            }
        }

        public static string MealCard_MultinetPaper {
            get {
                return ResourceManager.GetString("MealCard_MultinetPaper", resourceCulture);
            }
        }

        public static string MealCard_MultinetQr {
            get {
                return ResourceManager.GetString("MealCard_MultinetQr", resourceCulture);
            }
        }

        public static string MealCard_SodexoPaper {
            get {
                return ResourceManager.GetString("MealCard_SodexoPaper", resourceCulture);
            }
        }

        public static string MealCard_SodexoQr {
            get {
                return ResourceManager.GetString("MealCard_SodexoQr", resourceCulture);
            }
        }

        public static string MenuPackAlreadyApplied {
            get {
                return ResourceManager.GetString("MenuPackAlreadyApplied", resourceCulture);
            }
        }

        public static string MenuPackAlreadyApplied2 {
            get {
                return ResourceManager.GetString("MenuPackAlreadyApplied2", resourceCulture);
            }
        }

        public static string MenuPackAlreadyApplied3 {
            get {
                return ResourceManager.GetString("MenuPackAlreadyApplied3", resourceCulture);
            }
        }

        public static string MenuPackContentUnreadable {
            get {
                return ResourceManager.GetString("MenuPackContentUnreadable", resourceCulture);
            }
        }

        public static string MenuPackInvalidFile {
            get {
                return ResourceManager.GetString("MenuPackInvalidFile", resourceCulture);
            }
        }

        public static string MenuPackNotForBranch {
            get {
                return ResourceManager.GetString("MenuPackNotForBranch", resourceCulture);
            }
        }

        public static string MenuPackNotForBranch2 {
            get {
                return ResourceManager.GetString("MenuPackNotForBranch2", resourceCulture);
            }
        }

        public static string MenuPackNotRecognized {
            get {
                return ResourceManager.GetString("MenuPackNotRecognized", resourceCulture);
            }
        }

        public static string MenuPackSignatureMismatch {
            get {
                return ResourceManager.GetString("MenuPackSignatureMismatch", resourceCulture);
            }
        }

        public static string MenuPackStaleVersion {
            get {
                return ResourceManager.GetString("MenuPackStaleVersion", resourceCulture);
            }
        }

        public static string MenuPackSummary {
            get {
                return ResourceManager.GetString("MenuPackSummary", resourceCulture);
            }
        }

        public static string MenuPackUnknownSigner {
            get {
                return ResourceManager.GetString("MenuPackUnknownSigner", resourceCulture);
            }
        }

        public static string MenuPackWarnNoMapping {
            get {
                return ResourceManager.GetString("MenuPackWarnNoMapping", resourceCulture);
            }
        }

        public static string MenuPackWrongTenant {
            get {
                return ResourceManager.GetString("MenuPackWrongTenant", resourceCulture);
            }
        }

        public static string OrderDetailNotFound {
            get {
                return ResourceManager.GetString("OrderDetailNotFound", resourceCulture);
            }
        }

        public static string PinRecovery_RecoveryKitDocCodeIntro {
            get {
                return ResourceManager.GetString("PinRecovery_RecoveryKitDocCodeIntro", resourceCulture);
            }
        }

        public static string PinRecovery_RecoveryKitDocFooter {
            get {
                return ResourceManager.GetString("PinRecovery_RecoveryKitDocFooter", resourceCulture);
            }
        }

        public static string PinRecovery_RecoveryKitDocIssued {
            get {
                return ResourceManager.GetString("PinRecovery_RecoveryKitDocIssued", resourceCulture);
            }
        }

        public static string PinRecovery_RecoveryKitDocTitle {
            get {
                return ResourceManager.GetString("PinRecovery_RecoveryKitDocTitle", resourceCulture);
            }
        }

        public static string PreOrder_SlotFormat {
            get {
                return ResourceManager.GetString("PreOrder_SlotFormat", resourceCulture);
            }
        }

        public static string Printer_Preset_Epson {
            get {
                return ResourceManager.GetString("Printer_Preset_Epson", resourceCulture);
            }
        }

        public static string Printer_Preset_Star {
            get {
                return ResourceManager.GetString("Printer_Preset_Star", resourceCulture);
            }
        }

        public static string Printer_Preset_StarTsp650 {
            get {
                return ResourceManager.GetString("Printer_Preset_StarTsp650", resourceCulture);
            }
        }

        public static string Printer_Preset_Utsource {
            get {
                return ResourceManager.GetString("Printer_Preset_Utsource", resourceCulture);
            }
        }

        public static string QrMenuImageEmpty {
            get {
                return ResourceManager.GetString("QrMenuImageEmpty", resourceCulture);
            }
        }

        public static string QrMenuImageInvalid {
            get {
                return ResourceManager.GetString("QrMenuImageInvalid", resourceCulture);
            }
        }

        public static string QrWaiterNote {
            get {
                return ResourceManager.GetString("QrWaiterNote", resourceCulture);
            }
        }

        public static string StockCoverSuggestedNone {
            get {
                return ResourceManager.GetString("StockCoverSuggestedNone", resourceCulture);
            }
        }

        public static string StockCoverWarningDemand {
            get {
                return ResourceManager.GetString("StockCoverWarningDemand", resourceCulture);
            }
        }

        public static string StockCoverWarningNoHistory {
            get {
                return ResourceManager.GetString("StockCoverWarningNoHistory", resourceCulture);
            }
        }
    }
}
