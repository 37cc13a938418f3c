using Galvotec.Update;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Result codes of a privileged database request (<c>db-request</c>): the command writes them,
/// DatabaseAdmin maps them back to its exceptions. Values are snake_case and stable.
/// </summary>
public static class UpdateProtocol
{
    /// <summary>The demo database a backup may also name.</summary>
    public const string DemoDatabaseName = "Kod16PosDemo";

    public const string ErrorUnavailable = "unavailable";
    public const string ErrorTimeout = "timeout";
    public const string ErrorBackupNotFound = "backup_not_found";
    public const string ErrorDatabaseAppeared = "database_appeared";
    public const string ErrorWrongBackupDatabase = "wrong_backup_database";
    public const string ErrorFieldKeyMismatch = "field_key_mismatch";
    public const string ErrorUnsafeBackup = "unsafe_backup";
    public const string ErrorUnsafeBackupPartial = "unsafe_backup_partial";
    public const string ErrorRestoreSpace = "restore_space";
}

/// <summary>Operations a privileged database request carries.</summary>
public static class UpdateOperations
{
    public const string ReplaceDatabase = DatabaseRequest.Replace;
    public const string CreateDatabase = DatabaseRequest.Create;
}
