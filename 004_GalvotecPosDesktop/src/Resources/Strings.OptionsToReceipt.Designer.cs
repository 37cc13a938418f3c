namespace Galvotec.Pos.Desktop.Resources {
    public partial class Strings {

        public static string Options_GroupInvalid {
            get {
                return ResourceManager.GetString("Options_GroupInvalid", resourceCulture);
            }
        }

        public static string Options_Note {
            get {
                return ResourceManager.GetString("Options_Note", resourceCulture);
            }
        }

        public static string Options_OpenPrice {
            get {
                return ResourceManager.GetString("Options_OpenPrice", resourceCulture);
            }
        }

        public static string Options_OpenPriceRequired {
            get {
                return ResourceManager.GetString("Options_OpenPriceRequired", resourceCulture);
            }
        }

        public static string Options_Optional {
            get {
                return ResourceManager.GetString("Options_Optional", resourceCulture);
            }
        }

        public static string Options_Portion {
            get {
                return ResourceManager.GetString("Options_Portion", resourceCulture);
            }
        }

        public static string Options_Quantity {
            get {
                return ResourceManager.GetString("Options_Quantity", resourceCulture);
            }
        }

        public static string Options_Range {
            get {
                return ResourceManager.GetString("Options_Range", resourceCulture);
            }
        }

        public static string Options_Unit {
            get {
                return ResourceManager.GetString("Options_Unit", resourceCulture);
            }
        }

        public static string Options_UpTo {
            get {
                return ResourceManager.GetString("Options_UpTo", resourceCulture);
            }
        }

        public static string OrderStatus_Cancelled {
            get {
                return ResourceManager.GetString("OrderStatus_Cancelled", resourceCulture);
            }
        }

        public static string OrderStatus_Closed {
            get {
                return ResourceManager.GetString("OrderStatus_Closed", resourceCulture);
            }
        }

        public static string OrderStatus_Open {
            get {
                return ResourceManager.GetString("OrderStatus_Open", resourceCulture);
            }
        }

        public static string OrderStatus_PartiallyPaid {
            get {
                return ResourceManager.GetString("OrderStatus_PartiallyPaid", resourceCulture);
            }
        }

        public static string OrderType_Channel {
            get {
                return ResourceManager.GetString("OrderType_Channel", resourceCulture);
            }
        }

        public static string OrderType_Delivery {
            get {
                return ResourceManager.GetString("OrderType_Delivery", resourceCulture);
            }
        }

        public static string OrderType_DineIn {
            get {
                return ResourceManager.GetString("OrderType_DineIn", resourceCulture);
            }
        }

        public static string OrderType_TakeAway {
            get {
                return ResourceManager.GetString("OrderType_TakeAway", resourceCulture);
            }
        }

        public static string Order_Balance {
            get {
                return ResourceManager.GetString("Order_Balance", resourceCulture);
            }
        }

        public static string Order_BillPrinted {
            get {
                return ResourceManager.GetString("Order_BillPrinted", resourceCulture);
            }
        }

        public static string Order_Cancel {
            get {
                return ResourceManager.GetString("Order_Cancel", resourceCulture);
            }
        }

        public static string Order_CancelTitle {
            get {
                return ResourceManager.GetString("Order_CancelTitle", resourceCulture);
            }
        }

        public static string Order_CancelledElsewhere {
            get {
                return ResourceManager.GetString("Order_CancelledElsewhere", resourceCulture);
            }
        }

        public static string Order_ChangeWaiter {
            get {
                return ResourceManager.GetString("Order_ChangeWaiter", resourceCulture);
            }
        }

        public static string Order_ClosedElsewhere {
            get {
                return ResourceManager.GetString("Order_ClosedElsewhere", resourceCulture);
            }
        }

        public static string Order_Comp {
            get {
                return ResourceManager.GetString("Order_Comp", resourceCulture);
            }
        }

        public static string Order_Delivery {
            get {
                return ResourceManager.GetString("Order_Delivery", resourceCulture);
            }
        }

        public static string Order_Discard {
            get {
                return ResourceManager.GetString("Order_Discard", resourceCulture);
            }
        }

        public static string Order_Discount {
            get {
                return ResourceManager.GetString("Order_Discount", resourceCulture);
            }
        }

        public static string Order_DiscountOrder {
            get {
                return ResourceManager.GetString("Order_DiscountOrder", resourceCulture);
            }
        }

        public static string Order_DiscountTotal {
            get {
                return ResourceManager.GetString("Order_DiscountTotal", resourceCulture);
            }
        }

        public static string Order_DontSend {
            get {
                return ResourceManager.GetString("Order_DontSend", resourceCulture);
            }
        }

        public static string Order_Empty {
            get {
                return ResourceManager.GetString("Order_Empty", resourceCulture);
            }
        }

        public static string Order_Guest {
            get {
                return ResourceManager.GetString("Order_Guest", resourceCulture);
            }
        }

        public static string Order_GuestHint {
            get {
                return ResourceManager.GetString("Order_GuestHint", resourceCulture);
            }
        }

        public static string Order_GuestTitle {
            get {
                return ResourceManager.GetString("Order_GuestTitle", resourceCulture);
            }
        }

        public static string Order_KitchenPreview {
            get {
                return ResourceManager.GetString("Order_KitchenPreview", resourceCulture);
            }
        }

        public static string Order_KitchenPreviewEmpty {
            get {
                return ResourceManager.GetString("Order_KitchenPreviewEmpty", resourceCulture);
            }
        }

        public static string Order_MenuMissing {
            get {
                return ResourceManager.GetString("Order_MenuMissing", resourceCulture);
            }
        }

        public static string Order_Merge {
            get {
                return ResourceManager.GetString("Order_Merge", resourceCulture);
            }
        }

        public static string Order_MergeConfirm {
            get {
                return ResourceManager.GetString("Order_MergeConfirm", resourceCulture);
            }
        }

        public static string Order_MergeTitle {
            get {
                return ResourceManager.GetString("Order_MergeTitle", resourceCulture);
            }
        }

        public static string Order_Move {
            get {
                return ResourceManager.GetString("Order_Move", resourceCulture);
            }
        }

        public static string Order_MoveTitle {
            get {
                return ResourceManager.GetString("Order_MoveTitle", resourceCulture);
            }
        }

        public static string Order_Moved {
            get {
                return ResourceManager.GetString("Order_Moved", resourceCulture);
            }
        }

        public static string Order_New {
            get {
                return ResourceManager.GetString("Order_New", resourceCulture);
            }
        }

        public static string Order_Note {
            get {
                return ResourceManager.GetString("Order_Note", resourceCulture);
            }
        }

        public static string Order_NoteTitle {
            get {
                return ResourceManager.GetString("Order_NoteTitle", resourceCulture);
            }
        }

        public static string Order_NothingToSend {
            get {
                return ResourceManager.GetString("Order_NothingToSend", resourceCulture);
            }
        }

        public static string Order_OpenPrice {
            get {
                return ResourceManager.GetString("Order_OpenPrice", resourceCulture);
            }
        }

        public static string Order_Paid {
            get {
                return ResourceManager.GetString("Order_Paid", resourceCulture);
            }
        }

        public static string Order_Pay {
            get {
                return ResourceManager.GetString("Order_Pay", resourceCulture);
            }
        }

        public static string Order_PendingDiscard {
            get {
                return ResourceManager.GetString("Order_PendingDiscard", resourceCulture);
            }
        }

        public static string Order_PendingSend {
            get {
                return ResourceManager.GetString("Order_PendingSend", resourceCulture);
            }
        }

        public static string Order_PendingTitle {
            get {
                return ResourceManager.GetString("Order_PendingTitle", resourceCulture);
            }
        }

        public static string Order_PrintBill {
            get {
                return ResourceManager.GetString("Order_PrintBill", resourceCulture);
            }
        }

        public static string Order_ProductNotFound {
            get {
                return ResourceManager.GetString("Order_ProductNotFound", resourceCulture);
            }
        }

        public static string Order_QuickSale {
            get {
                return ResourceManager.GetString("Order_QuickSale", resourceCulture);
            }
        }

        public static string Order_SearchHint {
            get {
                return ResourceManager.GetString("Order_SearchHint", resourceCulture);
            }
        }

        public static string Order_Send {
            get {
                return ResourceManager.GetString("Order_Send", resourceCulture);
            }
        }

        public static string Order_SendAndLeave {
            get {
                return ResourceManager.GetString("Order_SendAndLeave", resourceCulture);
            }
        }

        public static string Order_Sent {
            get {
                return ResourceManager.GetString("Order_Sent", resourceCulture);
            }
        }

        public static string Order_SettledCannotVoid {
            get {
                return ResourceManager.GetString("Order_SettledCannotVoid", resourceCulture);
            }
        }

        public static string Order_Subtotal {
            get {
                return ResourceManager.GetString("Order_Subtotal", resourceCulture);
            }
        }

        public static string Order_TakeAway {
            get {
                return ResourceManager.GetString("Order_TakeAway", resourceCulture);
            }
        }

        public static string Order_Title {
            get {
                return ResourceManager.GetString("Order_Title", resourceCulture);
            }
        }

        public static string Order_UseVoidForSent {
            get {
                return ResourceManager.GetString("Order_UseVoidForSent", resourceCulture);
            }
        }

        public static string Order_Void {
            get {
                return ResourceManager.GetString("Order_Void", resourceCulture);
            }
        }

        public static string Order_Waiter {
            get {
                return ResourceManager.GetString("Order_Waiter", resourceCulture);
            }
        }

        public static string Order_WaiterTitle {
            get {
                return ResourceManager.GetString("Order_WaiterTitle", resourceCulture);
            }
        }

        public static string PayType_AppBalance {
            get {
                return ResourceManager.GetString("PayType_AppBalance", resourceCulture);
            }
        }

        public static string PayType_Cash {
            get {
                return ResourceManager.GetString("PayType_Cash", resourceCulture);
            }
        }

        public static string PayType_ChannelPayment {
            get {
                return ResourceManager.GetString("PayType_ChannelPayment", resourceCulture);
            }
        }

        public static string PayType_CreditCard {
            get {
                return ResourceManager.GetString("PayType_CreditCard", resourceCulture);
            }
        }

        public static string PayType_MealCard {
            get {
                return ResourceManager.GetString("PayType_MealCard", resourceCulture);
            }
        }

        public static string PayType_OnAccount {
            get {
                return ResourceManager.GetString("PayType_OnAccount", resourceCulture);
            }
        }

        public static string Pay_AccountBalance {
            get {
                return ResourceManager.GetString("Pay_AccountBalance", resourceCulture);
            }
        }

        public static string Pay_AmountRequired {
            get {
                return ResourceManager.GetString("Pay_AmountRequired", resourceCulture);
            }
        }

        public static string Pay_Balance {
            get {
                return ResourceManager.GetString("Pay_Balance", resourceCulture);
            }
        }

        public static string Pay_Banknotes {
            get {
                return ResourceManager.GetString("Pay_Banknotes", resourceCulture);
            }
        }

        public static string Pay_CardInfo {
            get {
                return ResourceManager.GetString("Pay_CardInfo", resourceCulture);
            }
        }

        public static string Pay_Change {
            get {
                return ResourceManager.GetString("Pay_Change", resourceCulture);
            }
        }

        public static string Pay_Completed {
            get {
                return ResourceManager.GetString("Pay_Completed", resourceCulture);
            }
        }

        public static string Pay_CustomerRequired {
            get {
                return ResourceManager.GetString("Pay_CustomerRequired", resourceCulture);
            }
        }

        public static string Pay_ExactCash {
            get {
                return ResourceManager.GetString("Pay_ExactCash", resourceCulture);
            }
        }

        public static string Pay_ExceedsBalance {
            get {
                return ResourceManager.GetString("Pay_ExceedsBalance", resourceCulture);
            }
        }

        public static string Pay_FiscalFailed {
            get {
                return ResourceManager.GetString("Pay_FiscalFailed", resourceCulture);
            }
        }

        public static string Pay_FiscalFailedTitle {
            get {
                return ResourceManager.GetString("Pay_FiscalFailedTitle", resourceCulture);
            }
        }

        public static string Pay_FiscalNo {
            get {
                return ResourceManager.GetString("Pay_FiscalNo", resourceCulture);
            }
        }

        public static string Pay_FiscalRecovery {
            get {
                return ResourceManager.GetString("Pay_FiscalRecovery", resourceCulture);
            }
        }

        public static string Pay_GiveChange {
            get {
                return ResourceManager.GetString("Pay_GiveChange", resourceCulture);
            }
        }

        public static string Pay_Invoice {
            get {
                return ResourceManager.GetString("Pay_Invoice", resourceCulture);
            }
        }

        public static string Pay_InvoiceNote {
            get {
                return ResourceManager.GetString("Pay_InvoiceNote", resourceCulture);
            }
        }

        public static string Pay_MealCardBrand {
            get {
                return ResourceManager.GetString("Pay_MealCardBrand", resourceCulture);
            }
        }

        public static string Pay_MealCardInfo {
            get {
                return ResourceManager.GetString("Pay_MealCardInfo", resourceCulture);
            }
        }

        public static string Pay_MealCardRequired {
            get {
                return ResourceManager.GetString("Pay_MealCardRequired", resourceCulture);
            }
        }

        public static string Pay_NothingToPay {
            get {
                return ResourceManager.GetString("Pay_NothingToPay", resourceCulture);
            }
        }

        public static string Pay_Paid {
            get {
                return ResourceManager.GetString("Pay_Paid", resourceCulture);
            }
        }

        public static string Pay_PartPaid {
            get {
                return ResourceManager.GetString("Pay_PartPaid", resourceCulture);
            }
        }

        public static string Pay_PayButton {
            get {
                return ResourceManager.GetString("Pay_PayButton", resourceCulture);
            }
        }

        public static string Pay_Payments {
            get {
                return ResourceManager.GetString("Pay_Payments", resourceCulture);
            }
        }

        public static string Pay_People {
            get {
                return ResourceManager.GetString("Pay_People", resourceCulture);
            }
        }

        public static string Pay_PickCustomer {
            get {
                return ResourceManager.GetString("Pay_PickCustomer", resourceCulture);
            }
        }

        public static string Pay_Processing {
            get {
                return ResourceManager.GetString("Pay_Processing", resourceCulture);
            }
        }

        public static string Pay_QrInfo {
            get {
                return ResourceManager.GetString("Pay_QrInfo", resourceCulture);
            }
        }

        public static string Pay_QrRequired {
            get {
                return ResourceManager.GetString("Pay_QrRequired", resourceCulture);
            }
        }

        public static string Pay_QrTitle {
            get {
                return ResourceManager.GetString("Pay_QrTitle", resourceCulture);
            }
        }

        public static string Pay_QuickCash {
            get {
                return ResourceManager.GetString("Pay_QuickCash", resourceCulture);
            }
        }

        public static string Pay_Receipt {
            get {
                return ResourceManager.GetString("Pay_Receipt", resourceCulture);
            }
        }

        public static string Pay_Received {
            get {
                return ResourceManager.GetString("Pay_Received", resourceCulture);
            }
        }

        public static string Pay_OpenFiscalSettings {
            get {
                return ResourceManager.GetString("Pay_OpenFiscalSettings", resourceCulture);
            }
        }

        public static string Pay_RetryFiscal {
            get {
                return ResourceManager.GetString("Pay_RetryFiscal", resourceCulture);
            }
        }

        public static string Pay_SelectedItems {
            get {
                return ResourceManager.GetString("Pay_SelectedItems", resourceCulture);
            }
        }

        public static string Pay_SetExact {
            get {
                return ResourceManager.GetString("Pay_SetExact", resourceCulture);
            }
        }

        public static string Pay_Split {
            get {
                return ResourceManager.GetString("Pay_Split", resourceCulture);
            }
        }

        public static string Pay_SplitEqual {
            get {
                return ResourceManager.GetString("Pay_SplitEqual", resourceCulture);
            }
        }

        public static string Pay_SplitGuests {
            get {
                return ResourceManager.GetString("Pay_SplitGuests", resourceCulture);
            }
        }

        public static string Pay_SplitItems {
            get {
                return ResourceManager.GetString("Pay_SplitItems", resourceCulture);
            }
        }

        public static string Pay_SplitNone {
            get {
                return ResourceManager.GetString("Pay_SplitNone", resourceCulture);
            }
        }

        public static string Pay_Title {
            get {
                return ResourceManager.GetString("Pay_Title", resourceCulture);
            }
        }

        public static string Pay_TitleWithOrder {
            get {
                return ResourceManager.GetString("Pay_TitleWithOrder", resourceCulture);
            }
        }

        public static string Pay_Total {
            get {
                return ResourceManager.GetString("Pay_Total", resourceCulture);
            }
        }

        public static string Pay_VoidReasonCustomer {
            get {
                return ResourceManager.GetString("Pay_VoidReasonCustomer", resourceCulture);
            }
        }

        public static string Pay_VoidReasonWrongAmount {
            get {
                return ResourceManager.GetString("Pay_VoidReasonWrongAmount", resourceCulture);
            }
        }

        public static string Pay_VoidReasonWrongType {
            get {
                return ResourceManager.GetString("Pay_VoidReasonWrongType", resourceCulture);
            }
        }

        public static string Pay_VoidTitle {
            get {
                return ResourceManager.GetString("Pay_VoidTitle", resourceCulture);
            }
        }

        public static string Pay_WaitingOkc {
            get {
                return ResourceManager.GetString("Pay_WaitingOkc", resourceCulture);
            }
        }

        public static string Perm_ApplyDiscount {
            get {
                return ResourceManager.GetString("Perm_ApplyDiscount", resourceCulture);
            }
        }

        public static string Perm_BranchManage {
            get {
                return ResourceManager.GetString("Perm_BranchManage", resourceCulture);
            }
        }

        public static string Perm_CloseShift {
            get {
                return ResourceManager.GetString("Perm_CloseShift", resourceCulture);
            }
        }

        public static string Perm_Comp {
            get {
                return ResourceManager.GetString("Perm_Comp", resourceCulture);
            }
        }

        public static string Perm_FiscalCancelWithoutReceipt {
            get {
                return ResourceManager.GetString("Perm_FiscalCancelWithoutReceipt", resourceCulture);
            }
        }

        public static string Perm_OwnerCash {
            get {
                return ResourceManager.GetString("Perm_OwnerCash", resourceCulture);
            }
        }

        public static string Perm_KitchenDisplay {
            get {
                return ResourceManager.GetString("Perm_KitchenDisplay", resourceCulture);
            }
        }

        public static string Perm_ManageCustomers {
            get {
                return ResourceManager.GetString("Perm_ManageCustomers", resourceCulture);
            }
        }

        public static string Perm_ManageFloor {
            get {
                return ResourceManager.GetString("Perm_ManageFloor", resourceCulture);
            }
        }

        public static string Perm_ManageMenu {
            get {
                return ResourceManager.GetString("Perm_ManageMenu", resourceCulture);
            }
        }

        public static string Perm_ManageSettings {
            get {
                return ResourceManager.GetString("Perm_ManageSettings", resourceCulture);
            }
        }

        public static string Perm_ManageUsers {
            get {
                return ResourceManager.GetString("Perm_ManageUsers", resourceCulture);
            }
        }

        public static string Perm_OpenShift {
            get {
                return ResourceManager.GetString("Perm_OpenShift", resourceCulture);
            }
        }

        public static string Perm_OrderCreate {
            get {
                return ResourceManager.GetString("Perm_OrderCreate", resourceCulture);
            }
        }

        public static string Perm_OrderTransfer {
            get {
                return ResourceManager.GetString("Perm_OrderTransfer", resourceCulture);
            }
        }

        public static string Perm_OrderVoid {
            get {
                return ResourceManager.GetString("Perm_OrderVoid", resourceCulture);
            }
        }

        public static string Perm_RefundPayment {
            get {
                return ResourceManager.GetString("Perm_RefundPayment", resourceCulture);
            }
        }

        public static string Perm_ReopenOrder {
            get {
                return ResourceManager.GetString("Perm_ReopenOrder", resourceCulture);
            }
        }

        public static string Perm_StockApproveCount {
            get {
                return ResourceManager.GetString("Perm_StockApproveCount", resourceCulture);
            }
        }

        public static string Perm_StockCount {
            get {
                return ResourceManager.GetString("Perm_StockCount", resourceCulture);
            }
        }

        public static string Perm_StockManage {
            get {
                return ResourceManager.GetString("Perm_StockManage", resourceCulture);
            }
        }

        public static string Perm_StockView {
            get {
                return ResourceManager.GetString("Perm_StockView", resourceCulture);
            }
        }

        public static string Perm_TakePayment {
            get {
                return ResourceManager.GetString("Perm_TakePayment", resourceCulture);
            }
        }

        public static string Perm_ViewReports {
            get {
                return ResourceManager.GetString("Perm_ViewReports", resourceCulture);
            }
        }

        public static string Pin_Placeholder {
            get {
                return ResourceManager.GetString("Pin_Placeholder", resourceCulture);
            }
        }

        public static string Pin_TooShort {
            get {
                return ResourceManager.GetString("Pin_TooShort", resourceCulture);
            }
        }

        public static string PrnStatus_Cancelled {
            get {
                return ResourceManager.GetString("PrnStatus_Cancelled", resourceCulture);
            }
        }

        public static string PrnStatus_Failed {
            get {
                return ResourceManager.GetString("PrnStatus_Failed", resourceCulture);
            }
        }

        public static string PrnStatus_Pending {
            get {
                return ResourceManager.GetString("PrnStatus_Pending", resourceCulture);
            }
        }

        public static string PrnStatus_Printed {
            get {
                return ResourceManager.GetString("PrnStatus_Printed", resourceCulture);
            }
        }

        public static string Prn_AddRow {
            get {
                return ResourceManager.GetString("Prn_AddRow", resourceCulture);
            }
        }

        public static string Prn_AlertFailed {
            get {
                return ResourceManager.GetString("Prn_AlertFailed", resourceCulture);
            }
        }

        public static string Prn_AlertRecovered {
            get {
                return ResourceManager.GetString("Prn_AlertRecovered", resourceCulture);
            }
        }

        public static string Prn_AlertUnreachable {
            get {
                return ResourceManager.GetString("Prn_AlertUnreachable", resourceCulture);
            }
        }

        public static string Prn_Baud {
            get {
                return ResourceManager.GetString("Prn_Baud", resourceCulture);
            }
        }

        public static string Prn_Beep {
            get {
                return ResourceManager.GetString("Prn_Beep", resourceCulture);
            }
        }

        public static string Prn_BillVat {
            get {
                return ResourceManager.GetString("Prn_BillVat", resourceCulture);
            }
        }

        public static string Prn_CancelJob {
            get {
                return ResourceManager.GetString("Prn_CancelJob", resourceCulture);
            }
        }

        public static string Prn_Category {
            get {
                return ResourceManager.GetString("Prn_Category", resourceCulture);
            }
        }

        public static string Prn_CategoryStations {
            get {
                return ResourceManager.GetString("Prn_CategoryStations", resourceCulture);
            }
        }

        public static string Prn_CodePage {
            get {
                return ResourceManager.GetString("Prn_CodePage", resourceCulture);
            }
        }

        public static string Prn_Cut {
            get {
                return ResourceManager.GetString("Prn_Cut", resourceCulture);
            }
        }

        public static string Prn_DefaultStation {
            get {
                return ResourceManager.GetString("Prn_DefaultStation", resourceCulture);
            }
        }

        public static string Prn_DeliveryPrinter {
            get {
                return ResourceManager.GetString("Prn_DeliveryPrinter", resourceCulture);
            }
        }

        public static string Prn_Host {
            get {
                return ResourceManager.GetString("Prn_Host", resourceCulture);
            }
        }

        public static string Prn_Invalid {
            get {
                return ResourceManager.GetString("Prn_Invalid", resourceCulture);
            }
        }

        public static string Prn_Jobs {
            get {
                return ResourceManager.GetString("Prn_Jobs", resourceCulture);
            }
        }

        public static string Prn_Name {
            get {
                return ResourceManager.GetString("Prn_Name", resourceCulture);
            }
        }

        public static string Prn_New {
            get {
                return ResourceManager.GetString("Prn_New", resourceCulture);
            }
        }

        public static string Prn_NoJobs {
            get {
                return ResourceManager.GetString("Prn_NoJobs", resourceCulture);
            }
        }

        public static string Prn_None {
            get {
                return ResourceManager.GetString("Prn_None", resourceCulture);
            }
        }

        public static string Prn_Paper {
            get {
                return ResourceManager.GetString("Prn_Paper", resourceCulture);
            }
        }

        public static string Prn_Port {
            get {
                return ResourceManager.GetString("Prn_Port", resourceCulture);
            }
        }

        public static string Prn_PreviewOnly {
            get {
                return ResourceManager.GetString("Prn_PreviewOnly", resourceCulture);
            }
        }

        public static string Prn_Previews {
            get {
                return ResourceManager.GetString("Prn_Previews", resourceCulture);
            }
        }

        public static string Prn_Printers {
            get {
                return ResourceManager.GetString("Prn_Printers", resourceCulture);
            }
        }

        public static string Prn_Receipt {
            get {
                return ResourceManager.GetString("Prn_Receipt", resourceCulture);
            }
        }

        public static string Prn_Remove {
            get {
                return ResourceManager.GetString("Prn_Remove", resourceCulture);
            }
        }

        public static string Prn_ReportPrinter {
            get {
                return ResourceManager.GetString("Prn_ReportPrinter", resourceCulture);
            }
        }

        public static string Prn_Retry {
            get {
                return ResourceManager.GetString("Prn_Retry", resourceCulture);
            }
        }

        public static string Prn_Routing {
            get {
                return ResourceManager.GetString("Prn_Routing", resourceCulture);
            }
        }

        public static string Prn_SerialPort {
            get {
                return ResourceManager.GetString("Prn_SerialPort", resourceCulture);
            }
        }

        public static string Prn_Source {
            get {
                return ResourceManager.GetString("Prn_Source", resourceCulture);
            }
        }

        public static string Prn_Station {
            get {
                return ResourceManager.GetString("Prn_Station", resourceCulture);
            }
        }

        public static string Prn_Stations {
            get {
                return ResourceManager.GetString("Prn_Stations", resourceCulture);
            }
        }

        public static string Prn_Test {
            get {
                return ResourceManager.GetString("Prn_Test", resourceCulture);
            }
        }

        public static string Prn_TestSent {
            get {
                return ResourceManager.GetString("Prn_TestSent", resourceCulture);
            }
        }

        public static string Prn_Transport {
            get {
                return ResourceManager.GetString("Prn_Transport", resourceCulture);
            }
        }

        public static string Prn_WindowsName {
            get {
                return ResourceManager.GetString("Prn_WindowsName", resourceCulture);
            }
        }

        public static string Rcp_AddEffect {
            get {
                return ResourceManager.GetString("Rcp_AddEffect", resourceCulture);
            }
        }

        public static string Rcp_AddLine {
            get {
                return ResourceManager.GetString("Rcp_AddLine", resourceCulture);
            }
        }

        public static string Rcp_BaseCost {
            get {
                return ResourceManager.GetString("Rcp_BaseCost", resourceCulture);
            }
        }

        public static string Rcp_BaseRecipe {
            get {
                return ResourceManager.GetString("Rcp_BaseRecipe", resourceCulture);
            }
        }

        public static string Rcp_ColCost {
            get {
                return ResourceManager.GetString("Rcp_ColCost", resourceCulture);
            }
        }

        public static string Rcp_ColGross {
            get {
                return ResourceManager.GetString("Rcp_ColGross", resourceCulture);
            }
        }

        public static string Rcp_ColItem {
            get {
                return ResourceManager.GetString("Rcp_ColItem", resourceCulture);
            }
        }

        public static string Rcp_ColNet {
            get {
                return ResourceManager.GetString("Rcp_ColNet", resourceCulture);
            }
        }

        public static string Rcp_ColWaste {
            get {
                return ResourceManager.GetString("Rcp_ColWaste", resourceCulture);
            }
        }

        public static string Rcp_Delete {
            get {
                return ResourceManager.GetString("Rcp_Delete", resourceCulture);
            }
        }

        public static string Rcp_DeleteConfirm {
            get {
                return ResourceManager.GetString("Rcp_DeleteConfirm", resourceCulture);
            }
        }

        public static string Rcp_Deleted {
            get {
                return ResourceManager.GetString("Rcp_Deleted", resourceCulture);
            }
        }

        public static string Rcp_DuplicateItem {
            get {
                return ResourceManager.GetString("Rcp_DuplicateItem", resourceCulture);
            }
        }

        public static string Rcp_EffectInvalid {
            get {
                return ResourceManager.GetString("Rcp_EffectInvalid", resourceCulture);
            }
        }

        public static string Rcp_EffectQtyTip {
            get {
                return ResourceManager.GetString("Rcp_EffectQtyTip", resourceCulture);
            }
        }

        public static string Rcp_Effects {
            get {
                return ResourceManager.GetString("Rcp_Effects", resourceCulture);
            }
        }

        public static string Rcp_EffectsHint {
            get {
                return ResourceManager.GetString("Rcp_EffectsHint", resourceCulture);
            }
        }

        public static string Rcp_EffectsSaved {
            get {
                return ResourceManager.GetString("Rcp_EffectsSaved", resourceCulture);
            }
        }

        public static string Rcp_HasRecipe {
            get {
                return ResourceManager.GetString("Rcp_HasRecipe", resourceCulture);
            }
        }

        public static string Rcp_LineInvalid {
            get {
                return ResourceManager.GetString("Rcp_LineInvalid", resourceCulture);
            }
        }

        public static string Rcp_LinesRequired {
            get {
                return ResourceManager.GetString("Rcp_LinesRequired", resourceCulture);
            }
        }

        public static string Rcp_NetLabel {
            get {
                return ResourceManager.GetString("Rcp_NetLabel", resourceCulture);
            }
        }

        public static string Rcp_NetPrice {
            get {
                return ResourceManager.GetString("Rcp_NetPrice", resourceCulture);
            }
        }

        public static string Rcp_NoModifiers {
            get {
                return ResourceManager.GetString("Rcp_NoModifiers", resourceCulture);
            }
        }

        public static string Rcp_NoRecipe {
            get {
                return ResourceManager.GetString("Rcp_NoRecipe", resourceCulture);
            }
        }

        public static string Rcp_OnlyWithout {
            get {
                return ResourceManager.GetString("Rcp_OnlyWithout", resourceCulture);
            }
        }

        public static string Rcp_PortionUsesBase {
            get {
                return ResourceManager.GetString("Rcp_PortionUsesBase", resourceCulture);
            }
        }

        public static string Rcp_PreviewHint {
            get {
                return ResourceManager.GetString("Rcp_PreviewHint", resourceCulture);
            }
        }

        public static string Rcp_SalePrice {
            get {
                return ResourceManager.GetString("Rcp_SalePrice", resourceCulture);
            }
        }

        public static string Rcp_Save {
            get {
                return ResourceManager.GetString("Rcp_Save", resourceCulture);
            }
        }

        public static string Rcp_Saved {
            get {
                return ResourceManager.GetString("Rcp_Saved", resourceCulture);
            }
        }

        public static string Rcp_ScaleInvalid {
            get {
                return ResourceManager.GetString("Rcp_ScaleInvalid", resourceCulture);
            }
        }

        public static string Rcp_SearchTip {
            get {
                return ResourceManager.GetString("Rcp_SearchTip", resourceCulture);
            }
        }

        public static string Rcp_SelectProduct {
            get {
                return ResourceManager.GetString("Rcp_SelectProduct", resourceCulture);
            }
        }

        public static string Rcp_TabRecipe {
            get {
                return ResourceManager.GetString("Rcp_TabRecipe", resourceCulture);
            }
        }

        public static string Rcp_UseScale {
            get {
                return ResourceManager.GetString("Rcp_UseScale", resourceCulture);
            }
        }

        public static string Rcp_WasteHint {
            get {
                return ResourceManager.GetString("Rcp_WasteHint", resourceCulture);
            }
        }

        public static string Rcp_WasteInvalid {
            get {
                return ResourceManager.GetString("Rcp_WasteInvalid", resourceCulture);
            }
        }
    }
}
