using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Localization;

/// <summary>The backup restore's keys, log templates and messages (another piece of ServerText).</summary>
public static partial class ServerText
{
    public static class BackupKeys
    {
        public static string BackupCategory() => "Backup";
        public static string RestoreStarted() => "backup.restore.started";
        public static string RestoreCompleted() => "backup.restore.completed";
        public static string RestoreReasonPrefix() => "restore:";
        public static string DbTempPrefix() => "restore-db-";
        public static string DbTempSuffix() => ".tmp";
        public static string FilesTempPrefix() => "restore-files-";
        public static string FilesTempSuffix() => ".tmp";
        public static string GuidFormat() => "N";
    }

    public static class BackupLog
    {
        public static string FieldKeyMismatch() => "Restore refused: the backup's field keys do not match this installation.";
        public static string FilesApplyFailed() => "Restore: the image files could not be put back.";
        public static string FilesDecryptFailed() => "Restore: the image archive {File} could not be decrypted.";
        public static string MasterKeyUnlocked() => "Restore: the backup master key was unlocked with the restore password.";
        public static string RestoreAdminFailed() => "Restore: the database administrator step failed.";
        public static string RestoreCompleted() => "Backup {Name} restored; safety copy {Safety}.";
        public static string RestoreSpace() => "Restore of {Name} stopped for lack of space: {Error}";
        public static string RestoreSqlFailed() => "Restore: SQL Server refused the restore.";
        public static string UnsafeBackup() => "Restore of {Name} refused by the safety gate: {Findings}";
    }

    public static class BackupMsg
    {
        public static string ConfirmRequired() => ErrorCodes.ValidationFailed;
        public static string BackupNotFound() => "Yedek";
        public static string PasswordRequired() => "Bu yedek parolayla şifreli; parolayı girin.";
        public static string DeviceKeyImport() => "Bu yedek başka bir bilgisayarın cihaz anahtarıyla şifreli; burada yalnız o anahtar ya da yedek parolası ile açılır.";
        public static string RestoreBusy() => ErrorCodes.BackupInProgress;
        public static string RestoreFailed() => ErrorCodes.BackupRestoreFailed;
        public static string KeyNotFound() => "Yedeğin anahtarı bu bilgisayarda yok.";
        public static string WrongPasswordOrCorrupt() => "Parola yanlış ya da yedek bozuk.";
        public static string CorruptBackup() => "Yedek bozuk.";
        public static string AdminUnavailable() => "Veritabanı yöneticisi hesabına ulaşılamıyor.";
        public static string FieldKeyMismatch() => "Yedek bu kuruluma ait değil (alan anahtarları farklı).";
        public static string FieldKeyMismatchNoKeys() => "Yedekte alan anahtarları yok; bu kurulumda açılamaz.";
        public static string UnsafeRolledBack() => "Yedek güvenlik denetiminden geçmedi; eski veritabanı geri kondu: ";
        public static string UnsafeRejected() => "Yedek güvenlik denetiminden geçmedi: ";
        public static string Separator() => "; ";
        public static string SqlErrorPrefix() => "SQL Server hatası (";
        public static string SqlErrorSuffix() => ").";
        public static string FilesArchiveMissing() => "Görseller bu yedekte yok.";
        public static string FilesDecryptFailed() => "Görseller açılamadı.";
        public static string FilesRestored() => " görsel geri yüklendi.";
        public static string FilesRestoredWithWarnings() => " görsel geri yüklendi; uyarılar: ";
        public static string FilesApplyFailedPrefix() => "Görseller geri yüklenemedi (";
        public static string FilesApplyFailedSuffix() => ").";
        public static string RestoreCompleted() => "Yedek geri yüklendi.";
        public static string NoNote() => string.Empty;
        public static string NoteSeparator() => " ";
    }
}
