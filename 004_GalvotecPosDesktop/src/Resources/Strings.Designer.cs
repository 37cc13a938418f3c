#pragma warning disable 1591

namespace Galvotec.Pos.Desktop.Resources {
    
    
    public partial class Strings {
        
        public static string Branch_PrvProductsUpdated {
            get {
                return ResourceManager.GetString("Branch_PrvProductsUpdated", resourceCulture);
            }
        }
        
        public static string Branch_PrvSummary {
            get {
                return ResourceManager.GetString("Branch_PrvSummary", resourceCulture);
            }
        }
        
        public static string Branch_ReadPasted {
            get {
                return ResourceManager.GetString("Branch_ReadPasted", resourceCulture);
            }
        }
        
        public static string Branch_ReportDateTip {
            get {
                return ResourceManager.GetString("Branch_ReportDateTip", resourceCulture);
            }
        }
        
        public static string Branch_ReportHint {
            get {
                return ResourceManager.GetString("Branch_ReportHint", resourceCulture);
            }
        }
        
        public static string Branch_ReportSaved {
            get {
                return ResourceManager.GetString("Branch_ReportSaved", resourceCulture);
            }
        }
        
        public static string Branch_ReportTitle {
            get {
                return ResourceManager.GetString("Branch_ReportTitle", resourceCulture);
            }
        }
        
        public static string Branch_RptClosed {
            get {
                return ResourceManager.GetString("Branch_RptClosed", resourceCulture);
            }
        }
        
        public static string Branch_RptDate {
            get {
                return ResourceManager.GetString("Branch_RptDate", resourceCulture);
            }
        }
        
        public static string Branch_RptLive {
            get {
                return ResourceManager.GetString("Branch_RptLive", resourceCulture);
            }
        }
        
        public static string Branch_RptMac {
            get {
                return ResourceManager.GetString("Branch_RptMac", resourceCulture);
            }
        }
        
        public static string Branch_RptProducts {
            get {
                return ResourceManager.GetString("Branch_RptProducts", resourceCulture);
            }
        }
        
        public static string Branch_RptSales {
            get {
                return ResourceManager.GetString("Branch_RptSales", resourceCulture);
            }
        }
        
        public static string Branch_RptSalesText {
            get {
                return ResourceManager.GetString("Branch_RptSalesText", resourceCulture);
            }
        }
        
        public static string Branch_RptStock {
            get {
                return ResourceManager.GetString("Branch_RptStock", resourceCulture);
            }
        }
        
        public static string Branch_RptStockText {
            get {
                return ResourceManager.GetString("Branch_RptStockText", resourceCulture);
            }
        }
        
        public static string Branch_RptTransfers {
            get {
                return ResourceManager.GetString("Branch_RptTransfers", resourceCulture);
            }
        }
        
        public static string Branch_SaveReport {
            get {
                return ResourceManager.GetString("Branch_SaveReport", resourceCulture);
            }
        }
        
        public static string Branch_SyncCloud {
            get {
                return ResourceManager.GetString("Branch_SyncCloud", resourceCulture);
            }
        }
        
        public static string Branch_SyncCodeAuto {
            get {
                return ResourceManager.GetString("Branch_SyncCodeAuto", resourceCulture);
            }
        }
        
        public static string Branch_SyncCodeManual {
            get {
                return ResourceManager.GetString("Branch_SyncCodeManual", resourceCulture);
            }
        }
        
        public static string Branch_SyncCodeSource {
            get {
                return ResourceManager.GetString("Branch_SyncCodeSource", resourceCulture);
            }
        }
        
        public static string Branch_SyncDisabled {
            get {
                return ResourceManager.GetString("Branch_SyncDisabled", resourceCulture);
            }
        }
        
        public static string Branch_SyncDone {
            get {
                return ResourceManager.GetString("Branch_SyncDone", resourceCulture);
            }
        }
        
        public static string Branch_SyncEnabled {
            get {
                return ResourceManager.GetString("Branch_SyncEnabled", resourceCulture);
            }
        }
        
        public static string Branch_SyncLastPull {
            get {
                return ResourceManager.GetString("Branch_SyncLastPull", resourceCulture);
            }
        }
        
        public static string Branch_SyncLastPush {
            get {
                return ResourceManager.GetString("Branch_SyncLastPush", resourceCulture);
            }
        }
        
        public static string Branch_SyncNone {
            get {
                return ResourceManager.GetString("Branch_SyncNone", resourceCulture);
            }
        }
        
        public static string Branch_SyncNow {
            get {
                return ResourceManager.GetString("Branch_SyncNow", resourceCulture);
            }
        }
        
        public static string Branch_SyncPending {
            get {
                return ResourceManager.GetString("Branch_SyncPending", resourceCulture);
            }
        }
        
        public static string Branch_SyncQueue {
            get {
                return ResourceManager.GetString("Branch_SyncQueue", resourceCulture);
            }
        }
        
        public static string Branch_SyncState {
            get {
                return ResourceManager.GetString("Branch_SyncState", resourceCulture);
            }
        }
        
        public static string Branch_SyncTitle {
            get {
                return ResourceManager.GetString("Branch_SyncTitle", resourceCulture);
            }
        }
        
        public static string Branch_Tenant {
            get {
                return ResourceManager.GetString("Branch_Tenant", resourceCulture);
            }
        }
        
        public static string Branch_Title {
            get {
                return ResourceManager.GetString("Branch_Title", resourceCulture);
            }
        }
        
        public static string Cash_BlindCount {
            get {
                return ResourceManager.GetString("Cash_BlindCount", resourceCulture);
            }
        }
        
        public static string Cash_BlindCountInfo {
            get {
                return ResourceManager.GetString("Cash_BlindCountInfo", resourceCulture);
            }
        }
        
        public static string Cash_BlindCountTitle {
            get {
                return ResourceManager.GetString("Cash_BlindCountTitle", resourceCulture);
            }
        }
        
        public static string Cash_CloseButton {
            get {
                return ResourceManager.GetString("Cash_CloseButton", resourceCulture);
            }
        }
        
        public static string Cash_CloseConfirm {
            get {
                return ResourceManager.GetString("Cash_CloseConfirm", resourceCulture);
            }
        }
        
        public static string Cash_CloseResult {
            get {
                return ResourceManager.GetString("Cash_CloseResult", resourceCulture);
            }
        }
        
        public static string Cash_CloseTitle {
            get {
                return ResourceManager.GetString("Cash_CloseTitle", resourceCulture);
            }
        }
        
        public static string Cash_Closed {
            get {
                return ResourceManager.GetString("Cash_Closed", resourceCulture);
            }
        }
        
        public static string Cash_CountOf {
            get {
                return ResourceManager.GetString("Cash_CountOf", resourceCulture);
            }
        }
        
        public static string Cash_Counted {
            get {
                return ResourceManager.GetString("Cash_Counted", resourceCulture);
            }
        }
        
        public static string Cash_Difference {
            get {
                return ResourceManager.GetString("Cash_Difference", resourceCulture);
            }
        }
        
        public static string Cash_Expected {
            get {
                return ResourceManager.GetString("Cash_Expected", resourceCulture);
            }
        }
        
        public static string Cash_In {
            get {
                return ResourceManager.GetString("Cash_In", resourceCulture);
            }
        }
        
        public static string Cash_MovementReason {
            get {
                return ResourceManager.GetString("Cash_MovementReason", resourceCulture);
            }
        }
        
        public static string Cash_Movements {
            get {
                return ResourceManager.GetString("Cash_Movements", resourceCulture);
            }
        }
        
        public static string Cash_Open {
            get {
                return ResourceManager.GetString("Cash_Open", resourceCulture);
            }
        }
        
        public static string Cash_OpenHint {
            get {
                return ResourceManager.GetString("Cash_OpenHint", resourceCulture);
            }
        }
        
        public static string Cash_OpenTitle {
            get {
                return ResourceManager.GetString("Cash_OpenTitle", resourceCulture);
            }
        }
        
        public static string Cash_OpeningAmount {
            get {
                return ResourceManager.GetString("Cash_OpeningAmount", resourceCulture);
            }
        }
        
        public static string Cash_Out {
            get {
                return ResourceManager.GetString("Cash_Out", resourceCulture);
            }
        }
        
        public static string Cash_ReasonBank {
            get {
                return ResourceManager.GetString("Cash_ReasonBank", resourceCulture);
            }
        }
        
        public static string Cash_ReasonChangeFund {
            get {
                return ResourceManager.GetString("Cash_ReasonChangeFund", resourceCulture);
            }
        }
        
        public static string Cash_ReasonExpense {
            get {
                return ResourceManager.GetString("Cash_ReasonExpense", resourceCulture);
            }
        }
        
        public static string Cash_ReasonOtherIn {
            get {
                return ResourceManager.GetString("Cash_ReasonOtherIn", resourceCulture);
            }
        }
        
        public static string Cash_ReasonSupplier {
            get {
                return ResourceManager.GetString("Cash_ReasonSupplier", resourceCulture);
            }
        }
        
        public static string Cash_SessionInfo {
            get {
                return ResourceManager.GetString("Cash_SessionInfo", resourceCulture);
            }
        }
        
        public static string Cash_Title {
            get {
                return ResourceManager.GetString("Cash_Title", resourceCulture);
            }
        }
        
        public static string Cash_XReport {
            get {
                return ResourceManager.GetString("Cash_XReport", resourceCulture);
            }
        }
        
        public static string ChangePin_Current {
            get {
                return ResourceManager.GetString("ChangePin_Current", resourceCulture);
            }
        }
        
        public static string ChangePin_Forced {
            get {
                return ResourceManager.GetString("ChangePin_Forced", resourceCulture);
            }
        }
        
        public static string ChangePin_Mismatch {
            get {
                return ResourceManager.GetString("ChangePin_Mismatch", resourceCulture);
            }
        }
        
        public static string ChangePin_New {
            get {
                return ResourceManager.GetString("ChangePin_New", resourceCulture);
            }
        }
        
        public static string ChangePin_Repeat {
            get {
                return ResourceManager.GetString("ChangePin_Repeat", resourceCulture);
            }
        }
        
        public static string ChangePin_Same {
            get {
                return ResourceManager.GetString("ChangePin_Same", resourceCulture);
            }
        }
        
        public static string ChangePin_Title {
            get {
                return ResourceManager.GetString("ChangePin_Title", resourceCulture);
            }
        }
        
        public static string ChangePin_Weak {
            get {
                return ResourceManager.GetString("ChangePin_Weak", resourceCulture);
            }
        }
        
        public static string CloudCert_chain_invalid {
            get {
                return ResourceManager.GetString("CloudCert_chain_invalid", resourceCulture);
            }
        }
        
        public static string CloudCert_https_required {
            get {
                return ResourceManager.GetString("CloudCert_https_required", resourceCulture);
            }
        }
        
        public static string CloudCert_pin_config_invalid {
            get {
                return ResourceManager.GetString("CloudCert_pin_config_invalid", resourceCulture);
            }
        }
        
        public static string CloudCert_pin_mismatch {
            get {
                return ResourceManager.GetString("CloudCert_pin_mismatch", resourceCulture);
            }
        }
        
        public static string Cnt_Approve {
            get {
                return ResourceManager.GetString("Cnt_Approve", resourceCulture);
            }
        }
        
        public static string Cnt_ApproveConfirm {
            get {
                return ResourceManager.GetString("Cnt_ApproveConfirm", resourceCulture);
            }
        }
        
        public static string Cnt_ApproveTitle {
            get {
                return ResourceManager.GetString("Cnt_ApproveTitle", resourceCulture);
            }
        }
        
        public static string Cnt_Approved {
            get {
                return ResourceManager.GetString("Cnt_Approved", resourceCulture);
            }
        }
        
        public static string Cnt_BarcodeTip {
            get {
                return ResourceManager.GetString("Cnt_BarcodeTip", resourceCulture);
            }
        }
        
        public static string Cnt_CancelRedo {
            get {
                return ResourceManager.GetString("Cnt_CancelRedo", resourceCulture);
            }
        }
        
        public static string Cnt_CancelTitle {
            get {
                return ResourceManager.GetString("Cnt_CancelTitle", resourceCulture);
            }
        }
        
        public static string Cnt_CancelWrongWarehouse {
            get {
                return ResourceManager.GetString("Cnt_CancelWrongWarehouse", resourceCulture);
            }
        }
        
        public static string Cnt_Cancelled {
            get {
                return ResourceManager.GetString("Cnt_Cancelled", resourceCulture);
            }
        }
        
        public static string Cnt_Counted {
            get {
                return ResourceManager.GetString("Cnt_Counted", resourceCulture);
            }
        }
        
        public static string Cnt_Difference {
            get {
                return ResourceManager.GetString("Cnt_Difference", resourceCulture);
            }
        }
        
        public static string Cnt_DifferenceValue {
            get {
                return ResourceManager.GetString("Cnt_DifferenceValue", resourceCulture);
            }
        }
        
        public static string Cnt_EnterFor {
            get {
                return ResourceManager.GetString("Cnt_EnterFor", resourceCulture);
            }
        }
        
        public static string Cnt_Entered {
            get {
                return ResourceManager.GetString("Cnt_Entered", resourceCulture);
            }
        }
        
        public static string Cnt_GroupRequired {
            get {
                return ResourceManager.GetString("Cnt_GroupRequired", resourceCulture);
            }
        }
        
        public static string Cnt_Lines {
            get {
                return ResourceManager.GetString("Cnt_Lines", resourceCulture);
            }
        }
        
        public static string Cnt_MissingWarning {
            get {
                return ResourceManager.GetString("Cnt_MissingWarning", resourceCulture);
            }
        }
        
        public static string Cnt_NewCount {
            get {
                return ResourceManager.GetString("Cnt_NewCount", resourceCulture);
            }
        }
        
        public static string Cnt_NewTitle {
            get {
                return ResourceManager.GetString("Cnt_NewTitle", resourceCulture);
            }
        }
        
        public static string Cnt_NoPending {
            get {
                return ResourceManager.GetString("Cnt_NoPending", resourceCulture);
            }
        }
        
        public static string Cnt_Pending {
            get {
                return ResourceManager.GetString("Cnt_Pending", resourceCulture);
            }
        }
        
        public static string Cnt_Resume {
            get {
                return ResourceManager.GetString("Cnt_Resume", resourceCulture);
            }
        }
        
        public static string Cnt_SaveNext {
            get {
                return ResourceManager.GetString("Cnt_SaveNext", resourceCulture);
            }
        }
        
        public static string Cnt_Scope {
            get {
                return ResourceManager.GetString("Cnt_Scope", resourceCulture);
            }
        }
        
        public static string Cnt_ScopeAll {
            get {
                return ResourceManager.GetString("Cnt_ScopeAll", resourceCulture);
            }
        }
        
        public static string Cnt_ScopeCritical {
            get {
                return ResourceManager.GetString("Cnt_ScopeCritical", resourceCulture);
            }
        }
        
        public static string Cnt_ScopeEmpty {
            get {
                return ResourceManager.GetString("Cnt_ScopeEmpty", resourceCulture);
            }
        }
        
        public static string Cnt_ScopeGroup {
            get {
                return ResourceManager.GetString("Cnt_ScopeGroup", resourceCulture);
            }
        }
        
        public static string Cnt_SelectRow {
            get {
                return ResourceManager.GetString("Cnt_SelectRow", resourceCulture);
            }
        }
        
        public static string Cnt_Start {
            get {
                return ResourceManager.GetString("Cnt_Start", resourceCulture);
            }
        }
        
        public static string Cnt_StartHint {
            get {
                return ResourceManager.GetString("Cnt_StartHint", resourceCulture);
            }
        }
        
        public static string Cnt_Started {
            get {
                return ResourceManager.GetString("Cnt_Started", resourceCulture);
            }
        }
        
        public static string Cnt_Summary {
            get {
                return ResourceManager.GetString("Cnt_Summary", resourceCulture);
            }
        }
        
        public static string Cnt_System {
            get {
                return ResourceManager.GetString("Cnt_System", resourceCulture);
            }
        }
        
        public static string Cnt_ValueRequired {
            get {
                return ResourceManager.GetString("Cnt_ValueRequired", resourceCulture);
            }
        }
        
        public static string Common_Apply {
            get {
                return ResourceManager.GetString("Common_Apply", resourceCulture);
            }
        }
        
        public static string Common_Back {
            get {
                return ResourceManager.GetString("Common_Back", resourceCulture);
            }
        }
        
        public static string Common_Cancel {
            get {
                return ResourceManager.GetString("Common_Cancel", resourceCulture);
            }
        }
        
        public static string Common_Close {
            get {
                return ResourceManager.GetString("Common_Close", resourceCulture);
            }
        }
        
        public static string Common_Copy {
            get {
                return ResourceManager.GetString("Common_Copy", resourceCulture);
            }
        }
        
        public static string Common_Delete {
            get {
                return ResourceManager.GetString("Common_Delete", resourceCulture);
            }
        }
        
        public static string Common_Details {
            get {
                return ResourceManager.GetString("Common_Details", resourceCulture);
            }
        }
        
        public static string Common_New {
            get {
                return ResourceManager.GetString("Common_New", resourceCulture);
            }
        }
        
        public static string Common_Next {
            get {
                return ResourceManager.GetString("Common_Next", resourceCulture);
            }
        }
        
        public static string Common_No {
            get {
                return ResourceManager.GetString("Common_No", resourceCulture);
            }
        }
        
        public static string Common_Ok {
            get {
                return ResourceManager.GetString("Common_Ok", resourceCulture);
            }
        }
        
        public static string Common_Other {
            get {
                return ResourceManager.GetString("Common_Other", resourceCulture);
            }
        }
        
        public static string Common_Refresh {
            get {
                return ResourceManager.GetString("Common_Refresh", resourceCulture);
            }
        }
        
        public static string Common_Retry {
            get {
                return ResourceManager.GetString("Common_Retry", resourceCulture);
            }
        }
        
        public static string Common_Save {
            get {
                return ResourceManager.GetString("Common_Save", resourceCulture);
            }
        }
        
        public static string Common_Wait {
            get {
                return ResourceManager.GetString("Common_Wait", resourceCulture);
            }
        }
        
        public static string Common_Yes {
            get {
                return ResourceManager.GetString("Common_Yes", resourceCulture);
            }
        }
        
        public static string Comp_ApprovalAction {
            get {
                return ResourceManager.GetString("Comp_ApprovalAction", resourceCulture);
            }
        }
        
        public static string Comp_ReasonDelay {
            get {
                return ResourceManager.GetString("Comp_ReasonDelay", resourceCulture);
            }
        }
        
        public static string Comp_ReasonGuest {
            get {
                return ResourceManager.GetString("Comp_ReasonGuest", resourceCulture);
            }
        }
        
        public static string Comp_ReasonStaff {
            get {
                return ResourceManager.GetString("Comp_ReasonStaff", resourceCulture);
            }
        }
        
        public static string Comp_ReasonTasting {
            get {
                return ResourceManager.GetString("Comp_ReasonTasting", resourceCulture);
            }
        }
        
        public static string Comp_ReasonTitle {
            get {
                return ResourceManager.GetString("Comp_ReasonTitle", resourceCulture);
            }
        }
        
        public static string Conn_Demo {
            get {
                return ResourceManager.GetString("Conn_Demo", resourceCulture);
            }
        }
        
        public static string Conn_Offline {
            get {
                return ResourceManager.GetString("Conn_Offline", resourceCulture);
            }
        }
        
        public static string Conn_Online {
            get {
                return ResourceManager.GetString("Conn_Online", resourceCulture);
            }
        }
        
        public static string Conn_Reconnecting {
            get {
                return ResourceManager.GetString("Conn_Reconnecting", resourceCulture);
            }
        }
        
        public static string Conn_Unknown {
            get {
                return ResourceManager.GetString("Conn_Unknown", resourceCulture);
            }
        }
        
        public static string CustomerAccountEntryKind_Charge {
            get {
                return ResourceManager.GetString("CustomerAccountEntryKind_Charge", resourceCulture);
            }
        }
        
        public static string CustomerAccountEntryKind_ChargeVoided {
            get {
                return ResourceManager.GetString("CustomerAccountEntryKind_ChargeVoided", resourceCulture);
            }
        }
        
        public static string CustomerAccountEntryKind_Opening {
            get {
                return ResourceManager.GetString("CustomerAccountEntryKind_Opening", resourceCulture);
            }
        }
        
        public static string CustomerAccountEntryKind_Payment {
            get {
                return ResourceManager.GetString("CustomerAccountEntryKind_Payment", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Balance {
            get {
                return ResourceManager.GetString("CustomerDisplay_Balance", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_ColAmount {
            get {
                return ResourceManager.GetString("CustomerDisplay_ColAmount", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_ColProduct {
            get {
                return ResourceManager.GetString("CustomerDisplay_ColProduct", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_ColQuantity {
            get {
                return ResourceManager.GetString("CustomerDisplay_ColQuantity", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Comp {
            get {
                return ResourceManager.GetString("CustomerDisplay_Comp", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Deposit {
            get {
                return ResourceManager.GetString("CustomerDisplay_Deposit", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Discount {
            get {
                return ResourceManager.GetString("CustomerDisplay_Discount", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_GrandTotal {
            get {
                return ResourceManager.GetString("CustomerDisplay_GrandTotal", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_MonitorRule {
            get {
                return ResourceManager.GetString("CustomerDisplay_MonitorRule", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_NoMonitor {
            get {
                return ResourceManager.GetString("CustomerDisplay_NoMonitor", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_OrderTitle {
            get {
                return ResourceManager.GetString("CustomerDisplay_OrderTitle", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Paid {
            get {
                return ResourceManager.GetString("CustomerDisplay_Paid", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Service {
            get {
                return ResourceManager.GetString("CustomerDisplay_Service", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_Subtotal {
            get {
                return ResourceManager.GetString("CustomerDisplay_Subtotal", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_SwapScreens {
            get {
                return ResourceManager.GetString("CustomerDisplay_SwapScreens", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_SwapScreensDone {
            get {
                return ResourceManager.GetString("CustomerDisplay_SwapScreensDone", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_SwapScreensHint {
            get {
                return ResourceManager.GetString("CustomerDisplay_SwapScreensHint", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_TypeDelivery {
            get {
                return ResourceManager.GetString("CustomerDisplay_TypeDelivery", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_TypeDineIn {
            get {
                return ResourceManager.GetString("CustomerDisplay_TypeDineIn", resourceCulture);
            }
        }
        
        public static string CustomerDisplay_TypeTakeAway {
            get {
                return ResourceManager.GetString("CustomerDisplay_TypeTakeAway", resourceCulture);
            }
        }
        
        public static string Customer_Address {
            get {
                return ResourceManager.GetString("Customer_Address", resourceCulture);
            }
        }
        
        public static string Customer_DefaultAddressTitle {
            get {
                return ResourceManager.GetString("Customer_DefaultAddressTitle", resourceCulture);
            }
        }
        
        public static string Customer_Name {
            get {
                return ResourceManager.GetString("Customer_Name", resourceCulture);
            }
        }
        
        public static string Customer_NameRequired {
            get {
                return ResourceManager.GetString("Customer_NameRequired", resourceCulture);
            }
        }
        
        public static string Customer_New {
            get {
                return ResourceManager.GetString("Customer_New", resourceCulture);
            }
        }
        
        public static string Customer_Phone {
            get {
                return ResourceManager.GetString("Customer_Phone", resourceCulture);
            }
        }
        
        public static string Customer_PickTitle {
            get {
                return ResourceManager.GetString("Customer_PickTitle", resourceCulture);
            }
        }
        
        public static string Customer_SearchHint {
            get {
                return ResourceManager.GetString("Customer_SearchHint", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_Accepted {
            get {
                return ResourceManager.GetString("DeliveryStatus_Accepted", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_Delivered {
            get {
                return ResourceManager.GetString("DeliveryStatus_Delivered", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_New {
            get {
                return ResourceManager.GetString("DeliveryStatus_New", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_OnTheWay {
            get {
                return ResourceManager.GetString("DeliveryStatus_OnTheWay", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_Ready {
            get {
                return ResourceManager.GetString("DeliveryStatus_Ready", resourceCulture);
            }
        }
        
        public static string DeliveryStatus_Rejected {
            get {
                return ResourceManager.GetString("DeliveryStatus_Rejected", resourceCulture);
            }
        }
        
        public static string Delivery_Accept {
            get {
                return ResourceManager.GetString("Delivery_Accept", resourceCulture);
            }
        }
        
        public static string Delivery_AddressTitle {
            get {
                return ResourceManager.GetString("Delivery_AddressTitle", resourceCulture);
            }
        }
        
        public static string Delivery_AssignCourier {
            get {
                return ResourceManager.GetString("Delivery_AssignCourier", resourceCulture);
            }
        }
        
        public static string Delivery_ChannelOrders {
            get {
                return ResourceManager.GetString("Delivery_ChannelOrders", resourceCulture);
            }
        }
        
        public static string Delivery_Courier {
            get {
                return ResourceManager.GetString("Delivery_Courier", resourceCulture);
            }
        }
        
        public static string Delivery_CourierTitle {
            get {
                return ResourceManager.GetString("Delivery_CourierTitle", resourceCulture);
            }
        }
        
        public static string Delivery_Delivered {
            get {
                return ResourceManager.GetString("Delivery_Delivered", resourceCulture);
            }
        }
        
        public static string Delivery_Dispatch {
            get {
                return ResourceManager.GetString("Delivery_Dispatch", resourceCulture);
            }
        }
        
        public static string Delivery_NewPhone {
            get {
                return ResourceManager.GetString("Delivery_NewPhone", resourceCulture);
            }
        }
        
        public static string Delivery_OpenOrders {
            get {
                return ResourceManager.GetString("Delivery_OpenOrders", resourceCulture);
            }
        }
        
        public static string Delivery_PaidOnline {
            get {
                return ResourceManager.GetString("Delivery_PaidOnline", resourceCulture);
            }
        }
        
        public static string Delivery_PayAtDoor {
            get {
                return ResourceManager.GetString("Delivery_PayAtDoor", resourceCulture);
            }
        }
        
        public static string Delivery_Phone {
            get {
                return ResourceManager.GetString("Delivery_Phone", resourceCulture);
            }
        }
        
        public static string Delivery_PhoneHint {
            get {
                return ResourceManager.GetString("Delivery_PhoneHint", resourceCulture);
            }
        }
        
        public static string Delivery_Ready {
            get {
                return ResourceManager.GetString("Delivery_Ready", resourceCulture);
            }
        }
        
        public static string Delivery_Reject {
            get {
                return ResourceManager.GetString("Delivery_Reject", resourceCulture);
            }
        }
        
        public static string Delivery_RejectArea {
            get {
                return ResourceManager.GetString("Delivery_RejectArea", resourceCulture);
            }
        }
        
        public static string Delivery_RejectBusy {
            get {
                return ResourceManager.GetString("Delivery_RejectBusy", resourceCulture);
            }
        }
        
        public static string Delivery_RejectOut {
            get {
                return ResourceManager.GetString("Delivery_RejectOut", resourceCulture);
            }
        }
        
        public static string Delivery_RejectTitle {
            get {
                return ResourceManager.GetString("Delivery_RejectTitle", resourceCulture);
            }
        }
        
        public static string Delivery_Title {
            get {
                return ResourceManager.GetString("Delivery_Title", resourceCulture);
            }
        }
        
        public static string Device_Intro {
            get {
                return ResourceManager.GetString("Device_Intro", resourceCulture);
            }
        }
        
        public static string Device_ManagerPin {
            get {
                return ResourceManager.GetString("Device_ManagerPin", resourceCulture);
            }
        }
        
        public static string Device_Name {
            get {
                return ResourceManager.GetString("Device_Name", resourceCulture);
            }
        }
        
        public static string Device_NameRequired {
            get {
                return ResourceManager.GetString("Device_NameRequired", resourceCulture);
            }
        }
        
        public static string Device_Register {
            get {
                return ResourceManager.GetString("Device_Register", resourceCulture);
            }
        }
        
        public static string Device_Registered {
            get {
                return ResourceManager.GetString("Device_Registered", resourceCulture);
            }
        }
        
        public static string Device_SecretInfo {
            get {
                return ResourceManager.GetString("Device_SecretInfo", resourceCulture);
            }
        }
        
        public static string Device_Title {
            get {
                return ResourceManager.GetString("Device_Title", resourceCulture);
            }
        }
        
        public static string Discount_Amount {
            get {
                return ResourceManager.GetString("Discount_Amount", resourceCulture);
            }
        }
        
        public static string Discount_AmountMax {
            get {
                return ResourceManager.GetString("Discount_AmountMax", resourceCulture);
            }
        }
        
        public static string Discount_Apply {
            get {
                return ResourceManager.GetString("Discount_Apply", resourceCulture);
            }
        }
        
        public static string Discount_ApprovalAction {
            get {
                return ResourceManager.GetString("Discount_ApprovalAction", resourceCulture);
            }
        }
        
        public static string Discount_Gross {
            get {
                return ResourceManager.GetString("Discount_Gross", resourceCulture);
            }
        }
        
        public static string Discount_LineTitle {
            get {
                return ResourceManager.GetString("Discount_LineTitle", resourceCulture);
            }
        }
        
        public static string Discount_NeedsApproval {
            get {
                return ResourceManager.GetString("Discount_NeedsApproval", resourceCulture);
            }
        }
        
        public static string Discount_OrderTitle {
            get {
                return ResourceManager.GetString("Discount_OrderTitle", resourceCulture);
            }
        }
        
        public static string Discount_PercentMax {
            get {
                return ResourceManager.GetString("Discount_PercentMax", resourceCulture);
            }
        }
        
        public static string Discount_Reason {
            get {
                return ResourceManager.GetString("Discount_Reason", resourceCulture);
            }
        }
        
        public static string Discount_ReasonCampaign {
            get {
                return ResourceManager.GetString("Discount_ReasonCampaign", resourceCulture);
            }
        }
        
        public static string Discount_ReasonComplaint {
            get {
                return ResourceManager.GetString("Discount_ReasonComplaint", resourceCulture);
            }
        }
        
        public static string Discount_ReasonRegular {
            get {
                return ResourceManager.GetString("Discount_ReasonRegular", resourceCulture);
            }
        }
        
        public static string Discount_ReasonStaff {
            get {
                return ResourceManager.GetString("Discount_ReasonStaff", resourceCulture);
            }
        }
        
        public static string DlvAction_Accepted {
            get {
                return ResourceManager.GetString("DlvAction_Accepted", resourceCulture);
            }
        }
        
        public static string DlvAction_Cancelled {
            get {
                return ResourceManager.GetString("DlvAction_Cancelled", resourceCulture);
            }
        }
        
        public static string DlvAction_Delivered {
            get {
                return ResourceManager.GetString("DlvAction_Delivered", resourceCulture);
            }
        }
        
        public static string DlvAction_HandedToCourier {
            get {
                return ResourceManager.GetString("DlvAction_HandedToCourier", resourceCulture);
            }
        }
        
        public static string DlvAction_OnTheWay {
            get {
                return ResourceManager.GetString("DlvAction_OnTheWay", resourceCulture);
            }
        }
        
        public static string DlvAction_Preparing {
            get {
                return ResourceManager.GetString("DlvAction_Preparing", resourceCulture);
            }
        }
        
        public static string DlvAction_Ready {
            get {
                return ResourceManager.GetString("DlvAction_Ready", resourceCulture);
            }
        }
        
        public static string DlvAction_Rejected {
            get {
                return ResourceManager.GetString("DlvAction_Rejected", resourceCulture);
            }
        }
        
        public static string DlvFul_ChannelCourier {
            get {
                return ResourceManager.GetString("DlvFul_ChannelCourier", resourceCulture);
            }
        }
    }
}
