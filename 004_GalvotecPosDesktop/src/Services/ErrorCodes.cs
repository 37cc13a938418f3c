using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Problem codes of the server that the till's screens react to.</summary>
public static class ErrorCodes
{
    public const string ValidationFailed = ApiErrorCodes.ValidationError;
    public const string NotFound = "not_found";
    public const string Forbidden = "role_forbidden";
    public const string OpNotAllowed = "op_not_allowed";
    public const string ReasonRequired = "reason_required";
    public const string TrialExpired = "license_trial_expired";
    public const string TrialNotStarted = "license_trial_not_started";
    public const string ImportFileInvalid = "import_file_invalid";
    public const string ReservationNotFound = "reservation_not_found";
    public const string ReservationNotSeated = "reservation_not_seated";
    public const string PreOrderAlreadyTransferred = "preorder_already_transferred";
    public const string PreOrderDismissNotAllowed = "preorder_dismiss_not_allowed";
}

/// <summary>Problem codes of pairing a till with a server.</summary>
public static class PosErrorCodes
{
    public const string ValidationFailed = ApiErrorCodes.ValidationError;
    public const string ValidationError = ApiErrorCodes.ValidationError;
    public const string PairCodeInvalid = "pair_code_invalid";
    public const string TenantNotConsumer = "tenant_not_consumer";
}
