using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Domain codes that <see cref="PosExceptionHandler"/> maps to HTTP statuses. Codes that Core
/// already names keep Core's wire value (<see cref="ErrorCodes"/>); the rest are the server's own.
/// Values are snake_case and unique, since clients branch on them.
/// </summary>
public static class DomainCodes
{
    public const string ValidationFailed = ErrorCodes.ValidationFailed;
    public const string Unauthorized = ErrorCodes.Unauthorized;
    public const string NotFound = ErrorCodes.NotFound;
    public const string Conflict = ErrorCodes.ConcurrencyConflict;
    public const string Internal = ErrorCodes.InternalError;
    public const string RateLimited = ErrorCodes.RateLimited;
    public const string PinLocked = ErrorCodes.UserLocked;
    public const string OrderNotEditable = ErrorCodes.OrderNotEditable;
    public const string IdempotencyKeyReused = ErrorCodes.IdempotencyConflict;
    public const string Maintenance = ErrorCodes.MaintenanceMode;
    public const string DatabaseUnavailable = "db_unavailable";

    public const string DeviceDisabled = "device_disabled";
    public const string RoleForbidden = "role_forbidden";
    public const string WaiterLocked = "waiter_locked";
    public const string WaiterReauthenticationRequired = "waiter_reauthentication_required";
    public const string TrainingPinInvalid = "training_pin_invalid";
    public const string TrainingPinAlreadySet = "training_pin_already_set";
    public const string TrainingPerWaiter = "training_per_waiter";
    public const string AlreadyPaired = "already_paired";
    public const string DocumentTerminal = "document_terminal";
    public const string FiscalDesync = "fiscal_desync";
    public const string InvalidOperation = "invalid_operation";
    public const string GuestNotForOrderType = "guest_not_for_order_type";
    public const string OrderHasActiveItems = "order_has_active_items";
    public const string OrderKindImmutable = "order_kind_immutable";
    public const string OrderFiscalHold = "order_fiscal_hold";
    public const string RozliczenieMismatch = "rozliczenie_mismatch";
    public const string RozliczenieSuperseded = "rozliczenie_superseded";
    public const string RozliczenieAlreadyDone = "rozliczenie_already_done";
    public const string RozliczenieStructureDone = "rozliczenie_structure_done";
    public const string PaymentMethodInRozliczenie = "payment_method_in_rozliczenie";
    public const string ServiceNoteAppliesToOne = "service_note_applies_to_one";
    public const string RemovalQtyOperandMatch = "removal_qty_operand_match";
    public const string WariantCountMismatch = "wariant_count_mismatch";
    public const string WariantMixedKinds = "wariant_mixed_kinds";
    public const string WariantCategoryHasPrzystawki = "wariant_category_has_przystawki";
    public const string PrzystawkaLocked = "przystawka_locked";
    public const string PrzystawkaChargeDiscount = "przystawka_charge_discount";
    public const string PkvdNotMarkableDelivery = "pkvd_not_markable_delivery";
    public const string SkontroRequiresPkvd = "skontro_requires_pkvd";
    public const string VisibilityWindowClosed = "visibility_window_closed";
    public const string CashbackRedeemLimit = "cashback_redeem_limit";
    public const string SubscriptionRateLimit = "subscription_rate_limit";
    public const string SubscriptionActivationLimit = "subscription_activation_limit";
    public const string AiDailyLimitExceeded = "ai_daily_limit_exceeded";
    public const string DpStorageQuotaExceeded = "dp_storage_quota_exceeded";
    public const string BioWaiterEmailRateLimited = "bio_waiter_email_rate_limited";
    public const string AdminAiRateLimited = "admin_ai_rate_limited";
    public const string AdminAiUnavailable = "admin_ai_unavailable";
    public const string BrakKomunikacji = "brak_komunikacji";
}
