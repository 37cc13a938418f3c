namespace Galvotec.Pos.Contracts.Backup;

/// <summary>
/// Yedek dosyasının şifreleme anahtarının nasıl türetildiği (POS_BACKUP_TZ.md §3).
/// </summary>
public enum BackupKeyKind
{
    /// <summary>Anahtar cihaza kurulu rastgele sırla sarılı, şifreleme için kullanıcı girişi gerektirmez.</summary>
    Machine = 1,
    /// <summary>Anahtar kullanıcının girdiği şifreden türetilir; cihaz dışındaki dosyayı sadece o şifre açar.</summary>
    Passphrase = 2,
    Password = 3
}

/// <summary>Yedeğin neden oluşturulduğu (POS_BACKUP_TZ.md §3).</summary>
public enum BackupKind
{
    Manual = 1,
    Scheduled = 2,
    EndOfDay = 3,
    PreRestore = 4,
    /// <summary>Taken before an update is applied.</summary>
    PreUpdate = 5,
    /// <summary>Taken by the server on its own when the database is at risk (disk, recovery).</summary>
    Emergency = 6
}

/// <summary>Kullanıcının kendi girdiği yedekleme şifresi için uzunluk kuralları.</summary>
public static class BackupPassphraseRules
{
    /// <summary>
    /// These passphrase length bounds are shared by every app. As consts they are copied into
    /// callers, so changing them takes effect only once all apps are rebuilt.
    /// </summary>
    public const int MinLength = 12;
    public const int MaxLength = 128;
}
