/*
 * Declares every error code as a public const string and builds All by reflecting over the public
 * static fields that are string literals. Const fields count as static, so each one declared here
 * lands in All with no further wiring. All is filled once, when the type is first initialized, and
 * holds the constant values rather than the field names. A const marked private or internal, or a
 * static readonly string, would be left out of All. Const values are copied into referencing
 * assemblies at compile time, so an edited value reaches them only after they are rebuilt.
 */
namespace Galvotec.Pos.Core.Common;

/// <summary>
/// Machine-readable error codes returned by the API and mapped to Turkish UI texts (ADR-009).
/// Clients must branch on these codes, never on message text.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// Each value here is lowercase words joined by underscores, for example ValidationFailed gives
    /// validation_failed. Renaming a field leaves All unchanged, whereas editing a string changes
    /// its entry in All.
    /// </summary>
    public const string ValidationFailed = "validation_failed";
    public const string TextTooLong = "text_too_long";
    public const string NotFound = "not_found";
    public const string PermissionDenied = "permission_denied";
    public const string ConcurrencyConflict = "concurrency_conflict";

    // CONFIG-CORE
    public const string NameRequired = "name_required";
    /// <summary>
    /// NameRequired, just above, is the code that CashRegister and OwnerAccount pass to RequireText
    /// in both their constructors and their Update methods, with length limits of 40 and 60
    /// respectively.
    /// </summary>
    public const string PriceInvalid = "price_invalid";
    public const string TaxRateInvalid = "tax_rate_invalid";
    public const string ProductInactive = "product_inactive";
    public const string PortionInvalid = "portion_invalid";
    public const string ModifierNotAllowed = "modifier_not_allowed";
    /// <summary>
    /// ModifierGroupMin and ModifierGroupMax are separate values, and ModifierGroupRangeInvalid
    /// below is a third one, so a switch over these constants needs a case for each rather than one
    /// case for the whole group.
    /// </summary>
    public const string ModifierGroupMin = "modifier_group_min";
    public const string ModifierGroupMax = "modifier_group_max";
    public const string ModifierRemovePrice = "modifier_remove_price";
    public const string ModifierGroupRangeInvalid = "modifier_group_range_invalid";
    public const string OpenPriceRequired = "open_price_required";

    // ORDER-CORE
    public const string OrderNotEditable = "order_not_editable";
    public const string OrderTableRequired = "order_table_required";
    public const string OrderCustomerRequired = "order_customer_required";
    public const string OrderChannelRequired = "order_channel_required";
    public const string OrderLineNotFound = "order_line_not_found";
    public const string OrderLineAlreadySent = "order_line_already_sent";
    public const string OrderLineVoided = "order_line_voided";
    public const string OrderLineSettled = "order_line_settled";
    public const string OrderLineNotSent = "order_line_not_sent";
    public const string OrderTotalBelowPaid = "order_total_below_paid";
    /// <summary>
    /// QuantityInvalid sits under the ORDER-CORE heading but has no order_ prefix, so a test such
    /// as StartsWith("order_") would skip it while catching the order_ codes filed under
    /// PAYMENT-CORE.
    /// </summary>
    public const string QuantityInvalid = "quantity_invalid";

    // PAYMENT-CORE
    public const string OrderHasNoLines = "order_has_no_lines";
    /// <summary>
    /// The PAYMENT-CORE heading opens with order_ values through OrderSame, so a code's prefix and
    /// its heading can disagree; headings are plain comments and play no part in building All.
    /// </summary>
    public const string OrderBalanceNotZero = "order_balance_not_zero";
    public const string OrderHasPayments = "order_has_payments";
    public const string OrderAwaitingFiscalReceipt = "order_awaiting_fiscal_receipt";
    public const string OrderHasPartReceipts = "order_has_part_receipts";
    public const string OrderNotClosed = "order_not_closed";
    public const string OrderSame = "order_same";
    public const string GuestCountInvalid = "guest_count_invalid";
    public const string ReasonRequired = "reason_required";
    /// <summary>
    /// DiscountNotAllowedOnComp is separate from DiscountLimitExceeded and CompLimitExceeded under
    /// the API heading, and only two of those three values start with discount_, so gathering
    /// discount codes means listing them by name.
    /// </summary>
    public const string DiscountNotAllowedOnComp = "discount_not_allowed_on_comp";
    public const string PercentInvalid = "percent_invalid";
    public const string AmountInvalid = "amount_invalid";
    public const string SelectionInvalid = "selection_invalid";
    public const string SplitPartsInvalid = "split_parts_invalid";
    public const string SplitAmountsExceed = "split_amounts_exceed";
    public const string PaymentExceedsBalance = "payment_exceeds_balance";
    public const string PaymentCustomerRequired = "payment_customer_required";
    public const string PaymentChannelOnly = "payment_channel_only";
    public const string PaymentNotFound = "payment_not_found";
    public const string PaymentAlreadyVoided = "payment_already_voided";
    public const string PaymentSelectionMismatch = "payment_selection_mismatch";
    public const string MealCardTypeRequired = "meal_card_type_required";

    // TABLE
    public const string TableOccupied = "table_occupied";
    public const string TableNotEmpty = "table_not_empty";
    public const string TableQrPrinted = "table_qr_printed";
    public const string TableNotReserved = "table_not_reserved";
    public const string TableSame = "table_same";

    // RESERVATION-CORE
    public const string ReservationNotActive = "reservation_not_active";
    public const string ReservationConflict = "reservation_conflict";
    public const string ReservationInPast = "reservation_in_past";
    public const string ReservationLeadInvalid = "reservation_lead_invalid";
    public const string ReservationTableReserved = "reservation_table_reserved";
    /// <summary>
    /// PreOrderInvalid maps to preorder_invalid and PreOrderClosed to preorder_closed, not
    /// pre_order_: values cannot be produced by splitting a field name at its capital letters, so
    /// copy the literal when matching.
    /// </summary>
    public const string PreOrderInvalid = "preorder_invalid";
    public const string PreOrderClosed = "preorder_closed";
    public const string DepositExists = "deposit_exists";
    public const string DepositCoveredPaymentNotTaken = "deposit_covered_payment_not_taken";
    public const string DepositNotApplied = "deposit_not_applied";

    // CUSTOMER-CORE
    public const string CustomerAccountDisabled = "customer_account_disabled";
    public const string CustomerCreditLimit = "customer_credit_limit";

    // CASH-CORE
    public const string CashSessionAlreadyOpen = "cash_session_already_open";
    public const string CashSessionClosed = "cash_session_closed";
    public const string CashSessionRequired = "cash_session_required";
    public const string CashWithdrawalNotOpen = "cash_withdrawal_not_open";
    public const string CashOwnerDrawNotReversible = "cash_owner_draw_not_reversible";
    public const string SupplierPaymentNotReversible = "supplier_payment_not_reversible";
    /// <summary>
    /// CashRegisterNameTaken and CashRegisterInactive refer to the Name and IsActive members of
    /// CashRegister. That entity's constructor and Update check neither uniqueness nor the active
    /// flag; they store the given values after only the name check.
    /// </summary>
    public const string CashRegisterNameTaken = "cash_register_name_taken";
    public const string CashRegisterInactive = "cash_register_inactive";
    /// <summary>
    /// The same holds for these two: OwnerAccount's constructor and Update accept any name that
    /// RequireText passes and any isActive value, without comparing against other accounts.
    /// </summary>
    public const string OwnerAccountNameTaken = "owner_account_name_taken";
    public const string OwnerAccountInactive = "owner_account_inactive";

    // AUTH-CORE
    public const string PinInvalidFormat = "pin_invalid_format";
    public const string PinInUse = "pin_in_use";
    public const string PinIncorrect = "pin_incorrect";
    public const string UserLocked = "user_locked";
    public const string UserInactive = "user_inactive";
    public const string UserSelectionRequired = "user_selection_required";
    public const string DeviceInvalid = "device_invalid";
    public const string BusinessHourInvalid = "business_hour_invalid";
    public const string CurrencyInvalid = "currency_invalid";

    // FISCAL-CORE
    public const string FiscalFailed = "fiscal_failed";
    public const string FiscalReceiptRequired = "fiscal_receipt_required";

    // API / Guvenlik / Operasyon
    public const string Unauthorized = "unauthorized";
    public const string ApprovalRequired = "approval_required";
    public const string ApprovalInvalid = "approval_invalid";
    public const string TooManyAttempts = "too_many_attempts";
    public const string PinChangeRequired = "pin_change_required";
    public const string PinSame = "pin_same";
    public const string SetupAlreadyDone = "setup_already_done";
    public const string NetworkNotAllowed = "network_not_allowed";
    /// <summary>
    /// RateLimited and PrintRateLimited under STOCK-CORE are distinct values. Matching rate_limited
    /// exactly does not catch print_rate_limited, while a suffix test would catch both.
    /// </summary>
    public const string RateLimited = "rate_limited";
    public const string RecordImmutable = "record_immutable";
    public const string DiscountLimitExceeded = "discount_limit_exceeded";
    public const string CompLimitExceeded = "comp_limit_exceeded";
    public const string BusinessDayClosed = "business_day_closed";
    public const string OpenOrdersExist = "open_orders_exist";
    public const string CashSessionsOpen = "cash_sessions_open";
    public const string PreviousDayNotClosed = "previous_day_not_closed";
    public const string PreviousDayOpen = "previous_day_open";
    public const string InternalError = "internal_error";
    public const string FiscalRecoveryRequired = "fiscal_recovery_required";
    public const string FiscalCardDeclined = "fiscal_card_declined";
    public const string FiscalOpenReceipt = "fiscal_open_receipt";
    public const string FiscalBusy = "fiscal_busy";
    public const string FiscalNotConfigured = "fiscal_not_configured";
    public const string FiscalUnreachable = "fiscal_unreachable";
    /// <summary>
    /// DayCloseInProgress and DayAlreadyClosed start with day_, while BusinessDayClosed,
    /// PreviousDayNotClosed and PreviousDayOpen above do not, so no single prefix gathers the
    /// day-close codes.
    /// </summary>
    public const string DayCloseInProgress = "day_close_in_progress";
    public const string DayAlreadyClosed = "day_already_closed";
    public const string LicenseLocked = "license_locked";
    public const string LicenseModuleDisabled = "license_module_disabled";
    public const string LicenseRestricted = "license_restricted";
    public const string LicenseDeviceQuota = "license_device_quota";
    public const string LicenseOperationFailed = "license_operation_failed";
    public const string DeliveryDisabled = "delivery_disabled";
    public const string DeliveryRelayOffline = "delivery_relay_offline";
    public const string DeliveryTransitionInvalid = "delivery_transition_invalid";
    public const string LoyaltyDisabled = "loyalty_disabled";
    public const string LoyaltyOffline = "loyalty_offline";
    public const string LoyaltyInsufficientBalance = "loyalty_insufficient_balance";
    public const string LoyaltyBalanceOtherLocation = "loyalty_balance_other_location";
    public const string LoyaltyRewardOtherLocation = "loyalty_reward_other_location";
    public const string LoyaltyTokenExpired = "loyalty_token_expired";
    public const string LoyaltyTokenInvalid = "loyalty_token_invalid";
    public const string LoyaltyTokenUsed = "loyalty_token_used";
    public const string LoyaltyTokenWrongTenant = "loyalty_token_wrong_tenant";
    public const string LoyaltyChargeRejected = "loyalty_charge_rejected";
    public const string LoyaltyVoidDenied = "loyalty_void_denied";
    public const string LoyaltyFailed = "loyalty_failed";
    /// <summary>
    /// The LoyaltyTopUp fields map to topup without an underscore; for example,
    /// LoyaltyTopUpApprovalRequired gives loyalty_topup_approval_required, although the TopUp in
    /// the name would suggest top_up.
    /// </summary>
    public const string LoyaltyTopUpRejected = "loyalty_topup_rejected";
    public const string LoyaltyTopUpApprovalRequired = "loyalty_topup_approval_required";
    public const string LoyaltyManagerPinInvalid = "loyalty_manager_pin_invalid";
    public const string LoyaltyTopUpDisabled = "loyalty_topup_disabled";
    public const string LoyaltyTopUpUnresolved = "loyalty_topup_unresolved";
    public const string LoyaltyTopUpNotVoidable = "loyalty_topup_not_voidable";
    /// <summary>
    /// PaymentRequiresLoyaltyFlow starts with payment_ yet sits among the loyalty_ values under the
    /// API heading, so a loyalty_ prefix filter misses it.
    /// </summary>
    public const string PaymentRequiresLoyaltyFlow = "payment_requires_loyalty_flow";
    public const string PrintingConfigInvalid = "printing_config_invalid";
    public const string IdempotencyConflict = "idempotency_conflict";

    // STOCK-CORE
    public const string StockUnitMismatch = "stock_unit_mismatch";
    public const string StockConversionInvalid = "stock_conversion_invalid";
    public const string StockItemInactive = "stock_item_inactive";
    public const string StockWarehouseInvalid = "stock_warehouse_invalid";
    public const string StockTransferSameWarehouse = "stock_transfer_same_warehouse";
    public const string StockDocumentLinesRequired = "stock_document_lines_required";
    public const string StockDocumentNotPending = "stock_document_not_pending";
    public const string StockDocumentAlreadyReversed = "stock_document_already_reversed";
    public const string StockReverseNotAllowed = "stock_reverse_not_allowed";
    public const string StockWastePercentInvalid = "stock_waste_percent_invalid";
    public const string StockRecipeInvalid = "stock_recipe_invalid";
    public const string StockItemNotSellable = "stock_item_not_sellable";
    public const string StockItemMenuLinked = "stock_item_menu_linked";
    public const string StockMenuRecipeExists = "stock_menu_recipe_exists";
    public const string StockMenuProductLinked = "stock_menu_product_linked";
    public const string StockDefaultPurchaseUnitInvalid = "stock_default_purchase_unit_invalid";
    public const string BranchCodeInvalid = "branch_code_invalid";
    public const string BranchPackageInvalid = "branch_package_invalid";
    public const string BranchPackageWrongTenant = "branch_package_wrong_tenant";
    public const string BranchPackageNotForBranch = "branch_package_not_for_branch";
    public const string KitchenPermissionRequired = "kitchen_permission_required";
    public const string PrintRateLimited = "print_rate_limited";
    public const string BackupFailed = "backup_failed";
    public const string BackupInProgress = "backup_in_progress";
    public const string BackupRestoreFailed = "backup_restore_failed";
    public const string MaintenanceMode = "maintenance_mode";
    public const string ServerStarting = "server_starting";
    public const string ServerStartFailed = "server_start_failed";
    public const string PairingNoActiveCode = "pairing_no_active_code";
    public const string PairingCodeInvalid = "pairing_code_invalid";
    public const string PairingExpired = "pairing_expired";
    public const string PairingKindMismatch = "pairing_kind_mismatch";
    /// <summary>
    /// DepositClientOutdated shares the deposit_ prefix with the deposit values under
    /// RESERVATION-CORE but is declared far from them here.
    /// </summary>
    public const string DepositClientOutdated = "deposit_client_outdated";
    public const string BranchPackageOutdated = "branch_package_outdated";
    public const string FiscalInProgress = "fiscal_in_progress";
    public const string BackupPassphraseInvalid = "backup_passphrase_invalid";
    public const string CourierInactive = "courier_inactive";
    public const string ImportInvalid = "import_invalid";
    public const string ImportFileInvalid = "import_file_invalid";
    /// <summary>
    /// LicenseTrialExpired and LicenseTrialPurchaseFirst use license_trial_, while
    /// TrialUnavailable, TrialOffline and TrialStartFailed start with trial_, so trial codes fall
    /// under two prefixes.
    /// </summary>
    public const string LicenseTrialExpired = "license_trial_expired";
    public const string LicenseSubscriptionExpired = "license_subscription_expired";
    public const string LicenseTrialPurchaseFirst = "license_trial_purchase_first";
    public const string TrialUnavailable = "trial_unavailable";
    public const string TrialOffline = "trial_offline";
    public const string PlanProductLimit = "plan_product_limit";
    public const string PlanReportHistory = "plan_report_history";
    public const string PlanOrderLimit = "plan_order_limit";
    public const string LicensePrinterQuota = "license_printer_quota";
    public const string TrialStartFailed = "trial_start_failed";
    public const string StoreOffline = "store_offline";
    public const string StoreRequestFailed = "store_request_failed";
    public const string PromotionInvalid = "promotion_invalid";
    /// <summary>
    /// PromotionCentralReadOnly maps to promotion_central_readonly, with ReadOnly joined into one
    /// word. This is another case where the value does not follow the capitals of the name.
    /// </summary>
    public const string PromotionCentralReadOnly = "promotion_central_readonly";
    public const string PromotionCouponInvalid = "promotion_coupon_invalid";
    public const string PromotionCouponUsed = "promotion_coupon_used";
    public const string PromotionFrozen = "promotion_frozen";
    public const string RecoveryUnavailable = "recovery_unavailable";
    public const string RecoveryOffline = "recovery_offline";
    public const string RecoveryCodeInvalid = "recovery_code_invalid";
    public const string RecoveryLocked = "recovery_locked";
    public const string RecoveryTicketInvalid = "recovery_ticket_invalid";
    public const string RecoveryFailed = "recovery_failed";
    public const string RecoveryTargetInvalid = "recovery_target_invalid";
    /// <summary>
    /// The cancel and return values are each distinct from FiscalFailed, so a failure during a
    /// cancel or a return is told apart only by matching its exact value.
    /// </summary>
    public const string FiscalCancelRequired = "fiscal_cancel_required";
    public const string FiscalReturnRequired = "fiscal_return_required";
    public const string FiscalCancelNotSupported = "fiscal_cancel_not_supported";
    public const string FiscalCancelNotSameDay = "fiscal_cancel_not_same_day";
    public const string FiscalCancelProofMismatch = "fiscal_cancel_proof_mismatch";
    public const string FiscalCancelOwnerApproval = "fiscal_cancel_owner_approval";
    public const string FiscalCancelFailed = "fiscal_cancel_failed";
    public const string FiscalReturnFailed = "fiscal_return_failed";
    public const string FiscalReturnUnverified = "fiscal_return_unverified";
    public const string TimeChargeRunning = "time_charge_running";
    public const string TimeChargeLocked = "time_charge_locked";
    public const string TimeChargeAlreadyRunning = "time_charge_already_running";
    public const string TimeChargeState = "time_charge_state";
    /// <summary>
    /// TimeChargeNotConfigured is the last const before All. A public const string declared
    /// anywhere in the class, even after All, would still be included, since reflection picks up
    /// literal fields regardless of their position.
    /// </summary>
    public const string TimeChargeNotConfigured = "time_charge_not_configured";

    /// <summary>Hepsi.</summary>
    public static IReadOnlyList<string> All { get; } =
        typeof(ErrorCodes)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .ToArray();
}
