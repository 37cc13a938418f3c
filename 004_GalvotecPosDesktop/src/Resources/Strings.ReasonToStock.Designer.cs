namespace Galvotec.Pos.Desktop.Resources {
    public partial class Strings {

        public static string Reason_Other {
            get {
                return ResourceManager.GetString("Reason_Other", resourceCulture);
            }
        }

        public static string Reason_Required {
            get {
                return ResourceManager.GetString("Reason_Required", resourceCulture);
            }
        }

        public static string Recovery_AlertBody {
            get {
                return ResourceManager.GetString("Recovery_AlertBody", resourceCulture);
            }
        }

        public static string Recovery_AlertTitle {
            get {
                return ResourceManager.GetString("Recovery_AlertTitle", resourceCulture);
            }
        }

        public static string Recovery_Card {
            get {
                return ResourceManager.GetString("Recovery_Card", resourceCulture);
            }
        }

        public static string Recovery_CardRefunded {
            get {
                return ResourceManager.GetString("Recovery_CardRefunded", resourceCulture);
            }
        }

        public static string Recovery_CardRefundedHint {
            get {
                return ResourceManager.GetString("Recovery_CardRefundedHint", resourceCulture);
            }
        }

        public static string Recovery_Completed {
            get {
                return ResourceManager.GetString("Recovery_Completed", resourceCulture);
            }
        }

        public static string Recovery_CompletedHint {
            get {
                return ResourceManager.GetString("Recovery_CompletedHint", resourceCulture);
            }
        }

        public static string Recovery_DefaultNote_CardRefunded {
            get {
                return ResourceManager.GetString("Recovery_DefaultNote_CardRefunded", resourceCulture);
            }
        }

        public static string Recovery_DefaultNote_CompletedOnDevice {
            get {
                return ResourceManager.GetString("Recovery_DefaultNote_CompletedOnDevice", resourceCulture);
            }
        }

        public static string Recovery_DefaultNote_RetryClose {
            get {
                return ResourceManager.GetString("Recovery_DefaultNote_RetryClose", resourceCulture);
            }
        }

        public static string Recovery_DefaultNote_VoidOnDevice {
            get {
                return ResourceManager.GetString("Recovery_DefaultNote_VoidOnDevice", resourceCulture);
            }
        }

        public static string Recovery_Done {
            get {
                return ResourceManager.GetString("Recovery_Done", resourceCulture);
            }
        }

        public static string Recovery_GoToPayment {
            get {
                return ResourceManager.GetString("Recovery_GoToPayment", resourceCulture);
            }
        }

        public static string Recovery_Info {
            get {
                return ResourceManager.GetString("Recovery_Info", resourceCulture);
            }
        }

        public static string Recovery_Note {
            get {
                return ResourceManager.GetString("Recovery_Note", resourceCulture);
            }
        }

        public static string Recovery_NoteRequired {
            get {
                return ResourceManager.GetString("Recovery_NoteRequired", resourceCulture);
            }
        }

        public static string Recovery_Open {
            get {
                return ResourceManager.GetString("Recovery_Open", resourceCulture);
            }
        }

        public static string Recovery_ReceiptNo {
            get {
                return ResourceManager.GetString("Recovery_ReceiptNo", resourceCulture);
            }
        }

        public static string Recovery_ReceiptRequired {
            get {
                return ResourceManager.GetString("Recovery_ReceiptRequired", resourceCulture);
            }
        }

        public static string Recovery_Retry {
            get {
                return ResourceManager.GetString("Recovery_Retry", resourceCulture);
            }
        }

        public static string Recovery_RetryHint {
            get {
                return ResourceManager.GetString("Recovery_RetryHint", resourceCulture);
            }
        }

        public static string Recovery_Title {
            get {
                return ResourceManager.GetString("Recovery_Title", resourceCulture);
            }
        }

        public static string Recovery_VoidOnDevice {
            get {
                return ResourceManager.GetString("Recovery_VoidOnDevice", resourceCulture);
            }
        }

        public static string Recovery_VoidOnDeviceHint {
            get {
                return ResourceManager.GetString("Recovery_VoidOnDeviceHint", resourceCulture);
            }
        }

        public static string Reopen_Confirm {
            get {
                return ResourceManager.GetString("Reopen_Confirm", resourceCulture);
            }
        }

        public static string Reopen_Done {
            get {
                return ResourceManager.GetString("Reopen_Done", resourceCulture);
            }
        }

        public static string Reopen_Title {
            get {
                return ResourceManager.GetString("Reopen_Title", resourceCulture);
            }
        }

        public static string Reports_ClosedOrders {
            get {
                return ResourceManager.GetString("Reports_ClosedOrders", resourceCulture);
            }
        }

        public static string Reports_EodTotals {
            get {
                return ResourceManager.GetString("Reports_EodTotals", resourceCulture);
            }
        }

        public static string Reports_ProductTotals {
            get {
                return ResourceManager.GetString("Reports_ProductTotals", resourceCulture);
            }
        }

        public static string Reports_Reopen {
            get {
                return ResourceManager.GetString("Reports_Reopen", resourceCulture);
            }
        }

        public static string Reports_Show {
            get {
                return ResourceManager.GetString("Reports_Show", resourceCulture);
            }
        }

        public static string Reports_TabEod {
            get {
                return ResourceManager.GetString("Reports_TabEod", resourceCulture);
            }
        }

        public static string Reports_TabProducts {
            get {
                return ResourceManager.GetString("Reports_TabProducts", resourceCulture);
            }
        }

        public static string Reports_TabUsers {
            get {
                return ResourceManager.GetString("Reports_TabUsers", resourceCulture);
            }
        }

        public static string Reports_TabVoids {
            get {
                return ResourceManager.GetString("Reports_TabVoids", resourceCulture);
            }
        }

        public static string Reports_Title {
            get {
                return ResourceManager.GetString("Reports_Title", resourceCulture);
            }
        }

        public static string Reports_Today {
            get {
                return ResourceManager.GetString("Reports_Today", resourceCulture);
            }
        }

        public static string Reports_UserTotals {
            get {
                return ResourceManager.GetString("Reports_UserTotals", resourceCulture);
            }
        }

        public static string Rpt_AllItems {
            get {
                return ResourceManager.GetString("Rpt_AllItems", resourceCulture);
            }
        }

        public static string Rpt_AllMovementTypes {
            get {
                return ResourceManager.GetString("Rpt_AllMovementTypes", resourceCulture);
            }
        }

        public static string Rpt_Amount {
            get {
                return ResourceManager.GetString("Rpt_Amount", resourceCulture);
            }
        }

        public static string Rpt_AverageTicket {
            get {
                return ResourceManager.GetString("Rpt_AverageTicket", resourceCulture);
            }
        }

        public static string Rpt_By {
            get {
                return ResourceManager.GetString("Rpt_By", resourceCulture);
            }
        }

        public static string Rpt_ByPayment {
            get {
                return ResourceManager.GetString("Rpt_ByPayment", resourceCulture);
            }
        }

        public static string Rpt_ByTax {
            get {
                return ResourceManager.GetString("Rpt_ByTax", resourceCulture);
            }
        }

        public static string Rpt_Cancelled {
            get {
                return ResourceManager.GetString("Rpt_Cancelled", resourceCulture);
            }
        }

        public static string Rpt_ChainBroken {
            get {
                return ResourceManager.GetString("Rpt_ChainBroken", resourceCulture);
            }
        }

        public static string Rpt_ChainOk {
            get {
                return ResourceManager.GetString("Rpt_ChainOk", resourceCulture);
            }
        }

        public static string Rpt_ChainUnknown {
            get {
                return ResourceManager.GetString("Rpt_ChainUnknown", resourceCulture);
            }
        }

        public static string Rpt_ClosedOrders {
            get {
                return ResourceManager.GetString("Rpt_ClosedOrders", resourceCulture);
            }
        }

        public static string Rpt_ColAdjustment {
            get {
                return ResourceManager.GetString("Rpt_ColAdjustment", resourceCulture);
            }
        }

        public static string Rpt_ColAdjustmentValue {
            get {
                return ResourceManager.GetString("Rpt_ColAdjustmentValue", resourceCulture);
            }
        }

        public static string Rpt_ColCategory {
            get {
                return ResourceManager.GetString("Rpt_ColCategory", resourceCulture);
            }
        }

        public static string Rpt_ColComp {
            get {
                return ResourceManager.GetString("Rpt_ColComp", resourceCulture);
            }
        }

        public static string Rpt_ColDocuments {
            get {
                return ResourceManager.GetString("Rpt_ColDocuments", resourceCulture);
            }
        }

        public static string Rpt_ColFoodCost {
            get {
                return ResourceManager.GetString("Rpt_ColFoodCost", resourceCulture);
            }
        }

        public static string Rpt_ColGross {
            get {
                return ResourceManager.GetString("Rpt_ColGross", resourceCulture);
            }
        }

        public static string Rpt_ColMargin {
            get {
                return ResourceManager.GetString("Rpt_ColMargin", resourceCulture);
            }
        }

        public static string Rpt_ColNet {
            get {
                return ResourceManager.GetString("Rpt_ColNet", resourceCulture);
            }
        }

        public static string Rpt_ColPriceGross {
            get {
                return ResourceManager.GetString("Rpt_ColPriceGross", resourceCulture);
            }
        }

        public static string Rpt_ColPriceNet {
            get {
                return ResourceManager.GetString("Rpt_ColPriceNet", resourceCulture);
            }
        }

        public static string Rpt_ColProduct {
            get {
                return ResourceManager.GetString("Rpt_ColProduct", resourceCulture);
            }
        }

        public static string Rpt_ColProfit {
            get {
                return ResourceManager.GetString("Rpt_ColProfit", resourceCulture);
            }
        }

        public static string Rpt_ColRecipeCost {
            get {
                return ResourceManager.GetString("Rpt_ColRecipeCost", resourceCulture);
            }
        }

        public static string Rpt_ColReference {
            get {
                return ResourceManager.GetString("Rpt_ColReference", resourceCulture);
            }
        }

        public static string Rpt_ColReturns {
            get {
                return ResourceManager.GetString("Rpt_ColReturns", resourceCulture);
            }
        }

        public static string Rpt_ColRevenueGross {
            get {
                return ResourceManager.GetString("Rpt_ColRevenueGross", resourceCulture);
            }
        }

        public static string Rpt_ColTheoretical {
            get {
                return ResourceManager.GetString("Rpt_ColTheoretical", resourceCulture);
            }
        }

        public static string Rpt_ColTheoreticalValue {
            get {
                return ResourceManager.GetString("Rpt_ColTheoreticalValue", resourceCulture);
            }
        }

        public static string Rpt_ColType {
            get {
                return ResourceManager.GetString("Rpt_ColType", resourceCulture);
            }
        }

        public static string Rpt_ColUser {
            get {
                return ResourceManager.GetString("Rpt_ColUser", resourceCulture);
            }
        }

        public static string Rpt_ColVariance {
            get {
                return ResourceManager.GetString("Rpt_ColVariance", resourceCulture);
            }
        }

        public static string Rpt_ColVat {
            get {
                return ResourceManager.GetString("Rpt_ColVat", resourceCulture);
            }
        }

        public static string Rpt_ColWaste {
            get {
                return ResourceManager.GetString("Rpt_ColWaste", resourceCulture);
            }
        }

        public static string Rpt_ColWhen {
            get {
                return ResourceManager.GetString("Rpt_ColWhen", resourceCulture);
            }
        }

        public static string Rpt_CompCost {
            get {
                return ResourceManager.GetString("Rpt_CompCost", resourceCulture);
            }
        }

        public static string Rpt_CompQty {
            get {
                return ResourceManager.GetString("Rpt_CompQty", resourceCulture);
            }
        }

        public static string Rpt_Comps {
            get {
                return ResourceManager.GetString("Rpt_Comps", resourceCulture);
            }
        }

        public static string Rpt_CostOfSales {
            get {
                return ResourceManager.GetString("Rpt_CostOfSales", resourceCulture);
            }
        }

        public static string Rpt_Count {
            get {
                return ResourceManager.GetString("Rpt_Count", resourceCulture);
            }
        }

        public static string Rpt_DayClosed {
            get {
                return ResourceManager.GetString("Rpt_DayClosed", resourceCulture);
            }
        }

        public static string Rpt_DayOpen {
            get {
                return ResourceManager.GetString("Rpt_DayOpen", resourceCulture);
            }
        }

        public static string Rpt_FiscalReceipts {
            get {
                return ResourceManager.GetString("Rpt_FiscalReceipts", resourceCulture);
            }
        }

        public static string Rpt_FoodCost {
            get {
                return ResourceManager.GetString("Rpt_FoodCost", resourceCulture);
            }
        }

        public static string Rpt_FromOrder {
            get {
                return ResourceManager.GetString("Rpt_FromOrder", resourceCulture);
            }
        }

        public static string Rpt_GrossProfit {
            get {
                return ResourceManager.GetString("Rpt_GrossProfit", resourceCulture);
            }
        }

        public static string Rpt_GrossSales {
            get {
                return ResourceManager.GetString("Rpt_GrossSales", resourceCulture);
            }
        }

        public static string Rpt_Guests {
            get {
                return ResourceManager.GetString("Rpt_Guests", resourceCulture);
            }
        }

        public static string Rpt_LineDiscounts {
            get {
                return ResourceManager.GetString("Rpt_LineDiscounts", resourceCulture);
            }
        }

        public static string Rpt_MovementsTotal {
            get {
                return ResourceManager.GetString("Rpt_MovementsTotal", resourceCulture);
            }
        }

        public static string Rpt_NeedsViewReports {
            get {
                return ResourceManager.GetString("Rpt_NeedsViewReports", resourceCulture);
            }
        }

        public static string Rpt_NetExTax {
            get {
                return ResourceManager.GetString("Rpt_NetExTax", resourceCulture);
            }
        }

        public static string Rpt_NetSales {
            get {
                return ResourceManager.GetString("Rpt_NetSales", resourceCulture);
            }
        }

        public static string Rpt_NoRecipe {
            get {
                return ResourceManager.GetString("Rpt_NoRecipe", resourceCulture);
            }
        }

        public static string Rpt_OpenOrders {
            get {
                return ResourceManager.GetString("Rpt_OpenOrders", resourceCulture);
            }
        }

        public static string Rpt_OrderDiscounts {
            get {
                return ResourceManager.GetString("Rpt_OrderDiscounts", resourceCulture);
            }
        }

        public static string Rpt_Orders {
            get {
                return ResourceManager.GetString("Rpt_Orders", resourceCulture);
            }
        }

        public static string Rpt_Product {
            get {
                return ResourceManager.GetString("Rpt_Product", resourceCulture);
            }
        }

        public static string Rpt_ProfitTotal {
            get {
                return ResourceManager.GetString("Rpt_ProfitTotal", resourceCulture);
            }
        }

        public static string Rpt_Quantity {
            get {
                return ResourceManager.GetString("Rpt_Quantity", resourceCulture);
            }
        }

        public static string Rpt_RangeHint {
            get {
                return ResourceManager.GetString("Rpt_RangeHint", resourceCulture);
            }
        }

        public static string Rpt_Reason {
            get {
                return ResourceManager.GetString("Rpt_Reason", resourceCulture);
            }
        }

        public static string Rpt_RecipeCostTotal {
            get {
                return ResourceManager.GetString("Rpt_RecipeCostTotal", resourceCulture);
            }
        }

        public static string Rpt_RevenueNet {
            get {
                return ResourceManager.GetString("Rpt_RevenueNet", resourceCulture);
            }
        }

        public static string Rpt_ServiceCharge {
            get {
                return ResourceManager.GetString("Rpt_ServiceCharge", resourceCulture);
            }
        }

        public static string Rpt_Status {
            get {
                return ResourceManager.GetString("Rpt_Status", resourceCulture);
            }
        }

        public static string Rpt_Summary {
            get {
                return ResourceManager.GetString("Rpt_Summary", resourceCulture);
            }
        }

        public static string Rpt_TabMovements {
            get {
                return ResourceManager.GetString("Rpt_TabMovements", resourceCulture);
            }
        }

        public static string Rpt_TabProfitability {
            get {
                return ResourceManager.GetString("Rpt_TabProfitability", resourceCulture);
            }
        }

        public static string Rpt_TabPurchases {
            get {
                return ResourceManager.GetString("Rpt_TabPurchases", resourceCulture);
            }
        }

        public static string Rpt_TabRecipeCosts {
            get {
                return ResourceManager.GetString("Rpt_TabRecipeCosts", resourceCulture);
            }
        }

        public static string Rpt_TabVariance {
            get {
                return ResourceManager.GetString("Rpt_TabVariance", resourceCulture);
            }
        }

        public static string Rpt_Tax {
            get {
                return ResourceManager.GetString("Rpt_Tax", resourceCulture);
            }
        }

        public static string Rpt_TaxDetail {
            get {
                return ResourceManager.GetString("Rpt_TaxDetail", resourceCulture);
            }
        }

        public static string Rpt_User {
            get {
                return ResourceManager.GetString("Rpt_User", resourceCulture);
            }
        }

        public static string Rpt_VarianceTotal {
            get {
                return ResourceManager.GetString("Rpt_VarianceTotal", resourceCulture);
            }
        }

        public static string Rpt_VerifyChain {
            get {
                return ResourceManager.GetString("Rpt_VerifyChain", resourceCulture);
            }
        }

        public static string Rpt_Voids {
            get {
                return ResourceManager.GetString("Rpt_Voids", resourceCulture);
            }
        }

        public static string Rpt_WasteSeparate {
            get {
                return ResourceManager.GetString("Rpt_WasteSeparate", resourceCulture);
            }
        }

        public static string Setup_Address {
            get {
                return ResourceManager.GetString("Setup_Address", resourceCulture);
            }
        }

        public static string Setup_AddressHint {
            get {
                return ResourceManager.GetString("Setup_AddressHint", resourceCulture);
            }
        }

        public static string Setup_FingerprintConfirm {
            get {
                return ResourceManager.GetString("Setup_FingerprintConfirm", resourceCulture);
            }
        }

        public static string Setup_Intro {
            get {
                return ResourceManager.GetString("Setup_Intro", resourceCulture);
            }
        }

        public static string Setup_NotFound {
            get {
                return ResourceManager.GetString("Setup_NotFound", resourceCulture);
            }
        }

        public static string Setup_Save {
            get {
                return ResourceManager.GetString("Setup_Save", resourceCulture);
            }
        }

        public static string Setup_Scan {
            get {
                return ResourceManager.GetString("Setup_Scan", resourceCulture);
            }
        }

        public static string Setup_ScanNone {
            get {
                return ResourceManager.GetString("Setup_ScanNone", resourceCulture);
            }
        }

        public static string Setup_Scanning {
            get {
                return ResourceManager.GetString("Setup_Scanning", resourceCulture);
            }
        }

        public static string Setup_ServerNeedsSetup {
            get {
                return ResourceManager.GetString("Setup_ServerNeedsSetup", resourceCulture);
            }
        }

        public static string Setup_Test {
            get {
                return ResourceManager.GetString("Setup_Test", resourceCulture);
            }
        }

        public static string Setup_Testing {
            get {
                return ResourceManager.GetString("Setup_Testing", resourceCulture);
            }
        }

        public static string Setup_Title {
            get {
                return ResourceManager.GetString("Setup_Title", resourceCulture);
            }
        }

        public static string Shortcut_Delete {
            get {
                return ResourceManager.GetString("Shortcut_Delete", resourceCulture);
            }
        }

        public static string Shortcut_Enter {
            get {
                return ResourceManager.GetString("Shortcut_Enter", resourceCulture);
            }
        }

        public static string Shortcut_Esc {
            get {
                return ResourceManager.GetString("Shortcut_Esc", resourceCulture);
            }
        }

        public static string Shortcut_F1 {
            get {
                return ResourceManager.GetString("Shortcut_F1", resourceCulture);
            }
        }

        public static string Shortcut_F10 {
            get {
                return ResourceManager.GetString("Shortcut_F10", resourceCulture);
            }
        }

        public static string Shortcut_F11 {
            get {
                return ResourceManager.GetString("Shortcut_F11", resourceCulture);
            }
        }

        public static string Shortcut_F12 {
            get {
                return ResourceManager.GetString("Shortcut_F12", resourceCulture);
            }
        }

        public static string Shortcut_F2 {
            get {
                return ResourceManager.GetString("Shortcut_F2", resourceCulture);
            }
        }

        public static string Shortcut_F3 {
            get {
                return ResourceManager.GetString("Shortcut_F3", resourceCulture);
            }
        }

        public static string Shortcut_F4 {
            get {
                return ResourceManager.GetString("Shortcut_F4", resourceCulture);
            }
        }

        public static string Shortcut_F5 {
            get {
                return ResourceManager.GetString("Shortcut_F5", resourceCulture);
            }
        }

        public static string Shortcut_F6 {
            get {
                return ResourceManager.GetString("Shortcut_F6", resourceCulture);
            }
        }

        public static string Shortcut_F7 {
            get {
                return ResourceManager.GetString("Shortcut_F7", resourceCulture);
            }
        }

        public static string Shortcut_F8 {
            get {
                return ResourceManager.GetString("Shortcut_F8", resourceCulture);
            }
        }

        public static string Shortcut_F9 {
            get {
                return ResourceManager.GetString("Shortcut_F9", resourceCulture);
            }
        }

        public static string Shortcut_PlusMinus {
            get {
                return ResourceManager.GetString("Shortcut_PlusMinus", resourceCulture);
            }
        }

        public static string Shortcuts_Title {
            get {
                return ResourceManager.GetString("Shortcuts_Title", resourceCulture);
            }
        }

        public static string StkRpt_RangeOrder {
            get {
                return ResourceManager.GetString("StkRpt_RangeOrder", resourceCulture);
            }
        }

        public static string StkRpt_RangeTooLong {
            get {
                return ResourceManager.GetString("StkRpt_RangeTooLong", resourceCulture);
            }
        }

        public static string Stk_AddConversion {
            get {
                return ResourceManager.GetString("Stk_AddConversion", resourceCulture);
            }
        }

        public static string Stk_AllGroups {
            get {
                return ResourceManager.GetString("Stk_AllGroups", resourceCulture);
            }
        }

        public static string Stk_AllWarehouses {
            get {
                return ResourceManager.GetString("Stk_AllWarehouses", resourceCulture);
            }
        }

        public static string Stk_Barcode {
            get {
                return ResourceManager.GetString("Stk_Barcode", resourceCulture);
            }
        }

        public static string Stk_ColAvgCost {
            get {
                return ResourceManager.GetString("Stk_ColAvgCost", resourceCulture);
            }
        }

        public static string Stk_ColCode {
            get {
                return ResourceManager.GetString("Stk_ColCode", resourceCulture);
            }
        }

        public static string Stk_ColGroup {
            get {
                return ResourceManager.GetString("Stk_ColGroup", resourceCulture);
            }
        }

        public static string Stk_ColItem {
            get {
                return ResourceManager.GetString("Stk_ColItem", resourceCulture);
            }
        }

        public static string Stk_ColMin {
            get {
                return ResourceManager.GetString("Stk_ColMin", resourceCulture);
            }
        }

        public static string Stk_ColOnHand {
            get {
                return ResourceManager.GetString("Stk_ColOnHand", resourceCulture);
            }
        }

        public static string Stk_ColQuantity {
            get {
                return ResourceManager.GetString("Stk_ColQuantity", resourceCulture);
            }
        }

        public static string Stk_ColStatus {
            get {
                return ResourceManager.GetString("Stk_ColStatus", resourceCulture);
            }
        }

        public static string Stk_ColUnit {
            get {
                return ResourceManager.GetString("Stk_ColUnit", resourceCulture);
            }
        }

        public static string Stk_ColValue {
            get {
                return ResourceManager.GetString("Stk_ColValue", resourceCulture);
            }
        }

        public static string Stk_ColWarehouses {
            get {
                return ResourceManager.GetString("Stk_ColWarehouses", resourceCulture);
            }
        }

        public static string Stk_ConvFactorInvalid {
            get {
                return ResourceManager.GetString("Stk_ConvFactorInvalid", resourceCulture);
            }
        }

        public static string Stk_ConvFactorTip {
            get {
                return ResourceManager.GetString("Stk_ConvFactorTip", resourceCulture);
            }
        }

        public static string Stk_ConvNameDuplicate {
            get {
                return ResourceManager.GetString("Stk_ConvNameDuplicate", resourceCulture);
            }
        }

        public static string Stk_ConvNameInvalid {
            get {
                return ResourceManager.GetString("Stk_ConvNameInvalid", resourceCulture);
            }
        }

        public static string Stk_ConvNameReserved {
            get {
                return ResourceManager.GetString("Stk_ConvNameReserved", resourceCulture);
            }
        }

        public static string Stk_ConvNameTip {
            get {
                return ResourceManager.GetString("Stk_ConvNameTip", resourceCulture);
            }
        }

        public static string Stk_Conversions {
            get {
                return ResourceManager.GetString("Stk_Conversions", resourceCulture);
            }
        }

        public static string Stk_CriticalTitle {
            get {
                return ResourceManager.GetString("Stk_CriticalTitle", resourceCulture);
            }
        }

        public static string Stk_CsvFilter {
            get {
                return ResourceManager.GetString("Stk_CsvFilter", resourceCulture);
            }
        }

        public static string Stk_Deactivate {
            get {
                return ResourceManager.GetString("Stk_Deactivate", resourceCulture);
            }
        }

        public static string Stk_DeactivateConfirm {
            get {
                return ResourceManager.GetString("Stk_DeactivateConfirm", resourceCulture);
            }
        }

        public static string Stk_Deactivated {
            get {
                return ResourceManager.GetString("Stk_Deactivated", resourceCulture);
            }
        }

        public static string Stk_Default {
            get {
                return ResourceManager.GetString("Stk_Default", resourceCulture);
            }
        }

        public static string Stk_DefaultWarehouse {
            get {
                return ResourceManager.GetString("Stk_DefaultWarehouse", resourceCulture);
            }
        }

        public static string Stk_DefaultWarehouseCheck {
            get {
                return ResourceManager.GetString("Stk_DefaultWarehouseCheck", resourceCulture);
            }
        }

        public static string Stk_ExcelFilter {
            get {
                return ResourceManager.GetString("Stk_ExcelFilter", resourceCulture);
            }
        }

        public static string Stk_ExpiredDays {
            get {
                return ResourceManager.GetString("Stk_ExpiredDays", resourceCulture);
            }
        }

        public static string Stk_ExpiresIn {
            get {
                return ResourceManager.GetString("Stk_ExpiresIn", resourceCulture);
            }
        }

        public static string Stk_ExpiresToday {
            get {
                return ResourceManager.GetString("Stk_ExpiresToday", resourceCulture);
            }
        }

        public static string Stk_ExpiringTitle {
            get {
                return ResourceManager.GetString("Stk_ExpiringTitle", resourceCulture);
            }
        }

        public static string Stk_ExportFailed {
            get {
                return ResourceManager.GetString("Stk_ExportFailed", resourceCulture);
            }
        }

        public static string Stk_ExportTip {
            get {
                return ResourceManager.GetString("Stk_ExportTip", resourceCulture);
            }
        }

        public static string Stk_Exported {
            get {
                return ResourceManager.GetString("Stk_Exported", resourceCulture);
            }
        }

        public static string Stk_Inactive {
            get {
                return ResourceManager.GetString("Stk_Inactive", resourceCulture);
            }
        }

        public static string Stk_IncludeInactive {
            get {
                return ResourceManager.GetString("Stk_IncludeInactive", resourceCulture);
            }
        }

        public static string Stk_ItemCard {
            get {
                return ResourceManager.GetString("Stk_ItemCard", resourceCulture);
            }
        }

        public static string Stk_ItemNameRequired {
            get {
                return ResourceManager.GetString("Stk_ItemNameRequired", resourceCulture);
            }
        }

        public static string Stk_Kind {
            get {
                return ResourceManager.GetString("Stk_Kind", resourceCulture);
            }
        }

        public static string Stk_LevelsTotal {
            get {
                return ResourceManager.GetString("Stk_LevelsTotal", resourceCulture);
            }
        }

        public static string Stk_LockedExplain {
            get {
                return ResourceManager.GetString("Stk_LockedExplain", resourceCulture);
            }
        }

        public static string Stk_LockedModule {
            get {
                return ResourceManager.GetString("Stk_LockedModule", resourceCulture);
            }
        }

        public static string Stk_LockedRestricted {
            get {
                return ResourceManager.GetString("Stk_LockedRestricted", resourceCulture);
            }
        }

        public static string Stk_MinInvalid {
            get {
                return ResourceManager.GetString("Stk_MinInvalid", resourceCulture);
            }
        }

        public static string Stk_MinQuantity {
            get {
                return ResourceManager.GetString("Stk_MinQuantity", resourceCulture);
            }
        }

        public static string Stk_NameRequired {
            get {
                return ResourceManager.GetString("Stk_NameRequired", resourceCulture);
            }
        }

        public static string Stk_NewItem {
            get {
                return ResourceManager.GetString("Stk_NewItem", resourceCulture);
            }
        }

        public static string Stk_NewSupplier {
            get {
                return ResourceManager.GetString("Stk_NewSupplier", resourceCulture);
            }
        }

        public static string Stk_NewWarehouse {
            get {
                return ResourceManager.GetString("Stk_NewWarehouse", resourceCulture);
            }
        }

        public static string Stk_NoCritical {
            get {
                return ResourceManager.GetString("Stk_NoCritical", resourceCulture);
            }
        }

        public static string Stk_NoDefaultWarehouse {
            get {
                return ResourceManager.GetString("Stk_NoDefaultWarehouse", resourceCulture);
            }
        }

        public static string Stk_NoExpiring {
            get {
                return ResourceManager.GetString("Stk_NoExpiring", resourceCulture);
            }
        }

        public static string Stk_OnlyCritical {
            get {
                return ResourceManager.GetString("Stk_OnlyCritical", resourceCulture);
            }
        }

        public static string Stk_Phone {
            get {
                return ResourceManager.GetString("Stk_Phone", resourceCulture);
            }
        }

        public static string Stk_PhoneKept {
            get {
                return ResourceManager.GetString("Stk_PhoneKept", resourceCulture);
            }
        }

        public static string Stk_ReadOnly {
            get {
                return ResourceManager.GetString("Stk_ReadOnly", resourceCulture);
            }
        }

        public static string Stk_RestrictedBand {
            get {
                return ResourceManager.GetString("Stk_RestrictedBand", resourceCulture);
            }
        }

        public static string Stk_SearchTip {
            get {
                return ResourceManager.GetString("Stk_SearchTip", resourceCulture);
            }
        }

        public static string Stk_SecCounts {
            get {
                return ResourceManager.GetString("Stk_SecCounts", resourceCulture);
            }
        }

        public static string Stk_SecDocuments {
            get {
                return ResourceManager.GetString("Stk_SecDocuments", resourceCulture);
            }
        }

        public static string Stk_SecItems {
            get {
                return ResourceManager.GetString("Stk_SecItems", resourceCulture);
            }
        }

        public static string Stk_SecLevels {
            get {
                return ResourceManager.GetString("Stk_SecLevels", resourceCulture);
            }
        }

        public static string Stk_SecRecipes {
            get {
                return ResourceManager.GetString("Stk_SecRecipes", resourceCulture);
            }
        }

        public static string Stk_SecReports {
            get {
                return ResourceManager.GetString("Stk_SecReports", resourceCulture);
            }
        }

        public static string Stk_SecSuppliers {
            get {
                return ResourceManager.GetString("Stk_SecSuppliers", resourceCulture);
            }
        }

        public static string Stk_SecWarehouses {
            get {
                return ResourceManager.GetString("Stk_SecWarehouses", resourceCulture);
            }
        }

        public static string Stk_SelectableUnits {
            get {
                return ResourceManager.GetString("Stk_SelectableUnits", resourceCulture);
            }
        }

        public static string Stk_SortOrder {
            get {
                return ResourceManager.GetString("Stk_SortOrder", resourceCulture);
            }
        }

        public static string Stk_Station {
            get {
                return ResourceManager.GetString("Stk_Station", resourceCulture);
            }
        }
    }
}
