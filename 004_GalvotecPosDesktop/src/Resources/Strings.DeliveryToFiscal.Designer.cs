namespace Galvotec.Pos.Desktop.Resources {
    public partial class Strings {
        
        /// <summary>
        ///   DlvFul_CustomerPickup araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvFul_CustomerPickup {
            get {
                return ResourceManager.GetString("DlvFul_CustomerPickup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvFul_RestaurantCourier araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvFul_RestaurantCourier {
            get {
                return ResourceManager.GetString("DlvFul_RestaurantCourier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvPay_CardOnDelivery araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvPay_CardOnDelivery {
            get {
                return ResourceManager.GetString("DlvPay_CardOnDelivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvPay_CashOnDelivery araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvPay_CashOnDelivery {
            get {
                return ResourceManager.GetString("DlvPay_CashOnDelivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvPay_MealVoucherOnDelivery araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvPay_MealVoucherOnDelivery {
            get {
                return ResourceManager.GetString("DlvPay_MealVoucherOnDelivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvPay_OnlinePaid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvPay_OnlinePaid {
            get {
                return ResourceManager.GetString("DlvPay_OnlinePaid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_Closed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_Closed {
            get {
                return ResourceManager.GetString("DlvReject_Closed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_CustomerRequest araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_CustomerRequest {
            get {
                return ResourceManager.GetString("DlvReject_CustomerRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_FraudSuspected araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_FraudSuspected {
            get {
                return ResourceManager.GetString("DlvReject_FraudSuspected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_ItemUnavailable araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_ItemUnavailable {
            get {
                return ResourceManager.GetString("DlvReject_ItemUnavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_MenuMismatch araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_MenuMismatch {
            get {
                return ResourceManager.GetString("DlvReject_MenuMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_NoCourier araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_NoCourier {
            get {
                return ResourceManager.GetString("DlvReject_NoCourier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_Other araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_Other {
            get {
                return ResourceManager.GetString("DlvReject_Other", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_OutsideDeliveryArea araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_OutsideDeliveryArea {
            get {
                return ResourceManager.GetString("DlvReject_OutsideDeliveryArea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_TechnicalProblem araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_TechnicalProblem {
            get {
                return ResourceManager.GetString("DlvReject_TechnicalProblem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvReject_TooBusy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvReject_TooBusy {
            get {
                return ResourceManager.GetString("DlvReject_TooBusy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Accepted araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Accepted {
            get {
                return ResourceManager.GetString("DlvStatus_Accepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Cancelled araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Cancelled {
            get {
                return ResourceManager.GetString("DlvStatus_Cancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Delivered araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Delivered {
            get {
                return ResourceManager.GetString("DlvStatus_Delivered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_HandedToCourier araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_HandedToCourier {
            get {
                return ResourceManager.GetString("DlvStatus_HandedToCourier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_OnTheWay araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_OnTheWay {
            get {
                return ResourceManager.GetString("DlvStatus_OnTheWay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Preparing araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Preparing {
            get {
                return ResourceManager.GetString("DlvStatus_Preparing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Ready araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Ready {
            get {
                return ResourceManager.GetString("DlvStatus_Ready", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Received araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Received {
            get {
                return ResourceManager.GetString("DlvStatus_Received", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DlvStatus_Rejected araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string DlvStatus_Rejected {
            get {
                return ResourceManager.GetString("DlvStatus_Rejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_AcceptBy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_AcceptBy {
            get {
                return ResourceManager.GetString("Dlv_AcceptBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_AcceptOverdue araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_AcceptOverdue {
            get {
                return ResourceManager.GetString("Dlv_AcceptOverdue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_AutoAccepted araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_AutoAccepted {
            get {
                return ResourceManager.GetString("Dlv_AutoAccepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_CancelTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_CancelTitle {
            get {
                return ResourceManager.GetString("Dlv_CancelTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_CloseStore araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_CloseStore {
            get {
                return ResourceManager.GetString("Dlv_CloseStore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Collect araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Collect {
            get {
                return ResourceManager.GetString("Dlv_Collect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Connection araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Connection {
            get {
                return ResourceManager.GetString("Dlv_Connection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Disabled araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Disabled {
            get {
                return ResourceManager.GetString("Dlv_Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Items araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Items {
            get {
                return ResourceManager.GetString("Dlv_Items", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NewCourier araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NewCourier {
            get {
                return ResourceManager.GetString("Dlv_NewCourier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NewOrder araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NewOrder {
            get {
                return ResourceManager.GetString("Dlv_NewOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NewOrderBody araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NewOrderBody {
            get {
                return ResourceManager.GetString("Dlv_NewOrderBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NoOrders araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NoOrders {
            get {
                return ResourceManager.GetString("Dlv_NoOrders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NotConfigured araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NotConfigured {
            get {
                return ResourceManager.GetString("Dlv_NotConfigured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_NotLicensed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_NotLicensed {
            get {
                return ResourceManager.GetString("Dlv_NotLicensed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_OpenOrder araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_OpenOrder {
            get {
                return ResourceManager.GetString("Dlv_OpenOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_OpenStore araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_OpenStore {
            get {
                return ResourceManager.GetString("Dlv_OpenStore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Phone araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Phone {
            get {
                return ResourceManager.GetString("Dlv_Phone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_PrepMinutes araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_PrepMinutes {
            get {
                return ResourceManager.GetString("Dlv_PrepMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_RejectReason araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_RejectReason {
            get {
                return ResourceManager.GetString("Dlv_RejectReason", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_RelayError araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_RelayError {
            get {
                return ResourceManager.GetString("Dlv_RelayError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_RelayRejected araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_RelayRejected {
            get {
                return ResourceManager.GetString("Dlv_RelayRejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_RelayState araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_RelayState {
            get {
                return ResourceManager.GetString("Dlv_RelayState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Scheduled araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Scheduled {
            get {
                return ResourceManager.GetString("Dlv_Scheduled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_StoreClosed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_StoreClosed {
            get {
                return ResourceManager.GetString("Dlv_StoreClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_StoreOpen araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_StoreOpen {
            get {
                return ResourceManager.GetString("Dlv_StoreOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_TakePayment araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_TakePayment {
            get {
                return ResourceManager.GetString("Dlv_TakePayment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Test araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Test {
            get {
                return ResourceManager.GetString("Dlv_Test", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Dlv_Unmapped araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Dlv_Unmapped {
            get {
                return ResourceManager.GetString("Dlv_Unmapped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Address araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Address {
            get {
                return ResourceManager.GetString("Doc_Address", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_AllStatuses araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_AllStatuses {
            get {
                return ResourceManager.GetString("Doc_AllStatuses", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_AllTypes araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_AllTypes {
            get {
                return ResourceManager.GetString("Doc_AllTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ApprovedBy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ApprovedBy {
            get {
                return ResourceManager.GetString("Doc_ApprovedBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_BackToList araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_BackToList {
            get {
                return ResourceManager.GetString("Doc_BackToList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Branch araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Branch {
            get {
                return ResourceManager.GetString("Doc_Branch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_BranchCodeInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_BranchCodeInvalid {
            get {
                return ResourceManager.GetString("Doc_BranchCodeInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_BuyerName araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_BuyerName {
            get {
                return ResourceManager.GetString("Doc_BuyerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_BuyerNameRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_BuyerNameRequired {
            get {
                return ResourceManager.GetString("Doc_BuyerNameRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_BuyerTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_BuyerTitle {
            get {
                return ResourceManager.GetString("Doc_BuyerTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Cost araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Cost {
            get {
                return ResourceManager.GetString("Doc_Cost", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_CountLine araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_CountLine {
            get {
                return ResourceManager.GetString("Doc_CountLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_CreatedBy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_CreatedBy {
            get {
                return ResourceManager.GetString("Doc_CreatedBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Date araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Date {
            get {
                return ResourceManager.GetString("Doc_Date", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_EArchive araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_EArchive {
            get {
                return ResourceManager.GetString("Doc_EArchive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_EInvoice araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_EInvoice {
            get {
                return ResourceManager.GetString("Doc_EInvoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Email araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Email {
            get {
                return ResourceManager.GetString("Doc_Email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_EmailInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_EmailInvalid {
            get {
                return ResourceManager.GetString("Doc_EmailInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Expiry araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Expiry {
            get {
                return ResourceManager.GetString("Doc_Expiry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ExternalRef araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ExternalRef {
            get {
                return ResourceManager.GetString("Doc_ExternalRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_FromWarehouse araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_FromWarehouse {
            get {
                return ResourceManager.GetString("Doc_FromWarehouse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Gross araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Gross {
            get {
                return ResourceManager.GetString("Doc_Gross", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ImmutableHint araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ImmutableHint {
            get {
                return ResourceManager.GetString("Doc_ImmutableHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_InvoiceDate araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_InvoiceDate {
            get {
                return ResourceManager.GetString("Doc_InvoiceDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_InvoiceNo araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_InvoiceNo {
            get {
                return ResourceManager.GetString("Doc_InvoiceNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ItemNotFound araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ItemNotFound {
            get {
                return ResourceManager.GetString("Doc_ItemNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_LineCount araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_LineCount {
            get {
                return ResourceManager.GetString("Doc_LineCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Lines araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Lines {
            get {
                return ResourceManager.GetString("Doc_Lines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_LinesRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_LinesRequired {
            get {
                return ResourceManager.GetString("Doc_LinesRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Lot araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Lot {
            get {
                return ResourceManager.GetString("Doc_Lot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_No araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_No {
            get {
                return ResourceManager.GetString("Doc_No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Note araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Note {
            get {
                return ResourceManager.GetString("Doc_Note", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Open araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Open {
            get {
                return ResourceManager.GetString("Doc_Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Page araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Page {
            get {
                return ResourceManager.GetString("Doc_Page", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Post araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Post {
            get {
                return ResourceManager.GetString("Doc_Post", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Posted araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Posted {
            get {
                return ResourceManager.GetString("Doc_Posted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_PostedOnce araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_PostedOnce {
            get {
                return ResourceManager.GetString("Doc_PostedOnce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_PriceRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_PriceRequired {
            get {
                return ResourceManager.GetString("Doc_PriceRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_PriceTip araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_PriceTip {
            get {
                return ResourceManager.GetString("Doc_PriceTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_QuantityInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_QuantityInvalid {
            get {
                return ResourceManager.GetString("Doc_QuantityInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_QuickAddTip araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_QuickAddTip {
            get {
                return ResourceManager.GetString("Doc_QuickAddTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReasonDuplicate araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReasonDuplicate {
            get {
                return ResourceManager.GetString("Doc_ReasonDuplicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReasonRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReasonRequired {
            get {
                return ResourceManager.GetString("Doc_ReasonRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReasonWrongItem araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReasonWrongItem {
            get {
                return ResourceManager.GetString("Doc_ReasonWrongItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReasonWrongPrice araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReasonWrongPrice {
            get {
                return ResourceManager.GetString("Doc_ReasonWrongPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReasonWrongQty araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReasonWrongQty {
            get {
                return ResourceManager.GetString("Doc_ReasonWrongQty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Receipt araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Receipt {
            get {
                return ResourceManager.GetString("Doc_Receipt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReversalOf araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReversalOf {
            get {
                return ResourceManager.GetString("Doc_ReversalOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Reverse araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Reverse {
            get {
                return ResourceManager.GetString("Doc_Reverse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReverseTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReverseTitle {
            get {
                return ResourceManager.GetString("Doc_ReverseTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Reversed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Reversed {
            get {
                return ResourceManager.GetString("Doc_Reversed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ReversedBecause araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ReversedBecause {
            get {
                return ResourceManager.GetString("Doc_ReversedBecause", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_SameWarehouse araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_SameWarehouse {
            get {
                return ResourceManager.GetString("Doc_SameWarehouse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Status araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Status {
            get {
                return ResourceManager.GetString("Doc_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Supplier araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Supplier {
            get {
                return ResourceManager.GetString("Doc_Supplier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_SupplierFree araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_SupplierFree {
            get {
                return ResourceManager.GetString("Doc_SupplierFree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxId araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxId {
            get {
                return ResourceManager.GetString("Doc_TaxId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxIdChecksum araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxIdChecksum {
            get {
                return ResourceManager.GetString("Doc_TaxIdChecksum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxIdDigits araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxIdDigits {
            get {
                return ResourceManager.GetString("Doc_TaxIdDigits", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxIdLength araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxIdLength {
            get {
                return ResourceManager.GetString("Doc_TaxIdLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxIdOk araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxIdOk {
            get {
                return ResourceManager.GetString("Doc_TaxIdOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxIdRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxIdRequired {
            get {
                return ResourceManager.GetString("Doc_TaxIdRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TaxOffice araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TaxOffice {
            get {
                return ResourceManager.GetString("Doc_TaxOffice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_ToWarehouse araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_ToWarehouse {
            get {
                return ResourceManager.GetString("Doc_ToWarehouse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Totals araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Totals {
            get {
                return ResourceManager.GetString("Doc_Totals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_TotalsVat araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_TotalsVat {
            get {
                return ResourceManager.GetString("Doc_TotalsVat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Type araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Type {
            get {
                return ResourceManager.GetString("Doc_Type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_UnitPrice araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_UnitPrice {
            get {
                return ResourceManager.GetString("Doc_UnitPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_UnitPriceNet araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_UnitPriceNet {
            get {
                return ResourceManager.GetString("Doc_UnitPriceNet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_VatInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_VatInvalid {
            get {
                return ResourceManager.GetString("Doc_VatInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_VatTip araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_VatTip {
            get {
                return ResourceManager.GetString("Doc_VatTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Warehouse araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Warehouse {
            get {
                return ResourceManager.GetString("Doc_Warehouse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_WarehouseRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_WarehouseRequired {
            get {
                return ResourceManager.GetString("Doc_WarehouseRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_Warning araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_Warning {
            get {
                return ResourceManager.GetString("Doc_Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_WarningFallback araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_WarningFallback {
            get {
                return ResourceManager.GetString("Doc_WarningFallback", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Doc_WasteReason araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Doc_WasteReason {
            get {
                return ResourceManager.GetString("Doc_WasteReason", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_CloseCashFirst araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_CloseCashFirst {
            get {
                return ResourceManager.GetString("Eod_CloseCashFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_CloseDay araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_CloseDay {
            get {
                return ResourceManager.GetString("Eod_CloseDay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_Done araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_Done {
            get {
                return ResourceManager.GetString("Eod_Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_FiscalZ araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_FiscalZ {
            get {
                return ResourceManager.GetString("Eod_FiscalZ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_Intro araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_Intro {
            get {
                return ResourceManager.GetString("Eod_Intro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_OpenOrders araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_OpenOrders {
            get {
                return ResourceManager.GetString("Eod_OpenOrders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_PreviousDayOpen araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_PreviousDayOpen {
            get {
                return ResourceManager.GetString("Eod_PreviousDayOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_PreviousDayTarget araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_PreviousDayTarget {
            get {
                return ResourceManager.GetString("Eod_PreviousDayTarget", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_OpenReceipt araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_OpenReceipt {
            get {
                return ResourceManager.GetString("Fiscal_OpenReceipt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_Title araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_Title {
            get {
                return ResourceManager.GetString("OpenReceipt_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_Explain araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_Explain {
            get {
                return ResourceManager.GetString("OpenReceipt_Explain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_Void araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_Void {
            get {
                return ResourceManager.GetString("OpenReceipt_Void", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_Complete araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_Complete {
            get {
                return ResourceManager.GetString("OpenReceipt_Complete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_NoteVoid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_NoteVoid {
            get {
                return ResourceManager.GetString("OpenReceipt_NoteVoid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OpenReceipt_NoteComplete araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string OpenReceipt_NoteComplete {
            get {
                return ResourceManager.GetString("OpenReceipt_NoteComplete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Order_ClosedAllVoided araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Order_ClosedAllVoided {
            get {
                return ResourceManager.GetString("Order_ClosedAllVoided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_RunZ araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_RunZ {
            get {
                return ResourceManager.GetString("Eod_RunZ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_StepReview araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_StepReview {
            get {
                return ResourceManager.GetString("Eod_StepReview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_Title araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_Title {
            get {
                return ResourceManager.GetString("Eod_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_ZConfirm araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_ZConfirm {
            get {
                return ResourceManager.GetString("Eod_ZConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Eod_ZRunning araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Eod_ZRunning {
            get {
                return ResourceManager.GetString("Eod_ZRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_ApprovalInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_ApprovalInvalid {
            get {
                return ResourceManager.GetString("Error_ApprovalInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_ApprovalRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_ApprovalRequired {
            get {
                return ResourceManager.GetString("Error_ApprovalRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_Cancelled araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Cancelled {
            get {
                return ResourceManager.GetString("Error_Cancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_CashSessionRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_CashSessionRequired {
            get {
                return ResourceManager.GetString("Error_CashSessionRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_Certificate araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Certificate {
            get {
                return ResourceManager.GetString("Error_Certificate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_Concurrency araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Concurrency {
            get {
                return ResourceManager.GetString("Error_Concurrency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_DeviceInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_DeviceInvalid {
            get {
                return ResourceManager.GetString("Error_DeviceInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_FiscalFailed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_FiscalFailed {
            get {
                return ResourceManager.GetString("Error_FiscalFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_IdempotencyConflict araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_IdempotencyConflict {
            get {
                return ResourceManager.GetString("Error_IdempotencyConflict", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_LicenseLocked araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_LicenseLocked {
            get {
                return ResourceManager.GetString("Error_LicenseLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_LicenseModule araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_LicenseModule {
            get {
                return ResourceManager.GetString("Error_LicenseModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_LicenseQuota araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_LicenseQuota {
            get {
                return ResourceManager.GetString("Error_LicenseQuota", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_LicenseRestricted araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_LicenseRestricted {
            get {
                return ResourceManager.GetString("Error_LicenseRestricted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_NetworkNotAllowed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_NetworkNotAllowed {
            get {
                return ResourceManager.GetString("Error_NetworkNotAllowed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_NotFound araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_NotFound {
            get {
                return ResourceManager.GetString("Error_NotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_PermissionDenied araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_PermissionDenied {
            get {
                return ResourceManager.GetString("Error_PermissionDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_PinIncorrect araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_PinIncorrect {
            get {
                return ResourceManager.GetString("Error_PinIncorrect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_Server araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Server {
            get {
                return ResourceManager.GetString("Error_Server", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_ServerUnreachable araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_ServerUnreachable {
            get {
                return ResourceManager.GetString("Error_ServerUnreachable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Error_ServerWithTrace araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_ServerWithTrace {
            get {
                return ResourceManager.GetString("Error_ServerWithTrace", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_Retry araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Retry {
            get {
                return ResourceManager.GetString("Error_Retry", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_Support araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Support {
            get {
                return ResourceManager.GetString("Error_Support", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_SupportTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_SupportTitle {
            get {
                return ResourceManager.GetString("Error_SupportTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_SupportBody araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_SupportBody {
            get {
                return ResourceManager.GetString("Error_SupportBody", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_SupportTrace araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_SupportTrace {
            get {
                return ResourceManager.GetString("Error_SupportTrace", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_SessionExpired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_SessionExpired {
            get {
                return ResourceManager.GetString("Error_SessionExpired", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_Timeout araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Timeout {
            get {
                return ResourceManager.GetString("Error_Timeout", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_Title araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Title {
            get {
                return ResourceManager.GetString("Error_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_TooManyAttempts araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_TooManyAttempts {
            get {
                return ResourceManager.GetString("Error_TooManyAttempts", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_Unexpected araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_Unexpected {
            get {
                return ResourceManager.GetString("Error_Unexpected", resourceCulture);
            }
        }

        /// <summary>
        ///   Error_UserLocked araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Error_UserLocked {
            get {
                return ResourceManager.GetString("Error_UserLocked", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_Admin araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_Admin {
            get {
                return ResourceManager.GetString("FirstSetup_Admin", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_AdminRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_AdminRequired {
            get {
                return ResourceManager.GetString("FirstSetup_AdminRequired", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_Branch araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_Branch {
            get {
                return ResourceManager.GetString("FirstSetup_Branch", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_DeviceName araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_DeviceName {
            get {
                return ResourceManager.GetString("FirstSetup_DeviceName", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_NameRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_NameRequired {
            get {
                return ResourceManager.GetString("FirstSetup_NameRequired", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_Pin araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_Pin {
            get {
                return ResourceManager.GetString("FirstSetup_Pin", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_PinMismatch araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_PinMismatch {
            get {
                return ResourceManager.GetString("FirstSetup_PinMismatch", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_PinWeak araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_PinWeak {
            get {
                return ResourceManager.GetString("FirstSetup_PinWeak", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_ReceiptFooter araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_ReceiptFooter {
            get {
                return ResourceManager.GetString("FirstSetup_ReceiptFooter", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_RegisterRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_RegisterRequired {
            get {
                return ResourceManager.GetString("FirstSetup_RegisterRequired", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_RemoteWarning araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_RemoteWarning {
            get {
                return ResourceManager.GetString("FirstSetup_RemoteWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_ServiceInvalid araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_ServiceInvalid {
            get {
                return ResourceManager.GetString("FirstSetup_ServiceInvalid", resourceCulture);
            }
        }

        /// <summary>
        ///   FirstSetup_StepOf araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string FirstSetup_StepOf {
            get {
                return ResourceManager.GetString("FirstSetup_StepOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_Busy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_Busy {
            get {
                return ResourceManager.GetString("Fiscal_Busy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_BusyTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_BusyTitle {
            get {
                return ResourceManager.GetString("Fiscal_BusyTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_CardDeclined araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_CardDeclined {
            get {
                return ResourceManager.GetString("Fiscal_CardDeclined", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_CardDeclinedTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_CardDeclinedTitle {
            get {
                return ResourceManager.GetString("Fiscal_CardDeclinedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_DeviceSays araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_DeviceSays {
            get {
                return ResourceManager.GetString("Fiscal_DeviceSays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_Failed araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_Failed {
            get {
                return ResourceManager.GetString("Fiscal_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_NotConfigured araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_NotConfigured {
            get {
                return ResourceManager.GetString("Fiscal_NotConfigured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fiscal_RecoveryRequired araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fiscal_RecoveryRequired {
            get {
                return ResourceManager.GetString("Fiscal_RecoveryRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_CancelReservation araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_CancelReservation {
            get {
                return ResourceManager.GetString("Floor_CancelReservation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_Delivery araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_Delivery {
            get {
                return ResourceManager.GetString("Floor_Delivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_HoursMinutes araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_HoursMinutes {
            get {
                return ResourceManager.GetString("Floor_HoursMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_Minutes araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_Minutes {
            get {
                return ResourceManager.GetString("Floor_Minutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_OpenOrders araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_OpenOrders {
            get {
                return ResourceManager.GetString("Floor_OpenOrders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_QuickSale araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_QuickSale {
            get {
                return ResourceManager.GetString("Floor_QuickSale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_ReserveMode araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_ReserveMode {
            get {
                return ResourceManager.GetString("Floor_ReserveMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_ReserveModeHint araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_ReserveModeHint {
            get {
                return ResourceManager.GetString("Floor_ReserveModeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_ReserveNote araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_ReserveNote {
            get {
                return ResourceManager.GetString("Floor_ReserveNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_ReservedOpen araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_ReservedOpen {
            get {
                return ResourceManager.GetString("Floor_ReservedOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_ReservedTitle araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_ReservedTitle {
            get {
                return ResourceManager.GetString("Floor_ReservedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_TakeAway araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_TakeAway {
            get {
                return ResourceManager.GetString("Floor_TakeAway", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor_Title araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Floor_Title {
            get {
                return ResourceManager.GetString("Floor_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_Busy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_Busy {
            get {
                return ResourceManager.GetString("Fsc_Busy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_Cover araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_Cover {
            get {
                return ResourceManager.GetString("Fsc_Cover", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_Eku araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_Eku {
            get {
                return ResourceManager.GetString("Fsc_Eku", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_Health araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_Health {
            get {
                return ResourceManager.GetString("Fsc_Health", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_HealthDegraded araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_HealthDegraded {
            get {
                return ResourceManager.GetString("Fsc_HealthDegraded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_HealthHealthy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_HealthHealthy {
            get {
                return ResourceManager.GetString("Fsc_HealthHealthy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_HealthUnhealthy araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_HealthUnhealthy {
            get {
                return ResourceManager.GetString("Fsc_HealthUnhealthy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_LastReceipt araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_LastReceipt {
            get {
                return ResourceManager.GetString("Fsc_LastReceipt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Fsc_NotConfigured araması için yerelleştirilmiş bir dize döndürür.
        /// </summary>
        public static string Fsc_NotConfigured {
            get {
                return ResourceManager.GetString("Fsc_NotConfigured", resourceCulture);
            }
        }
    }
}
