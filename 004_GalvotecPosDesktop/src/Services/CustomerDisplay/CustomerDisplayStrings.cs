namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>Texts and log messages of the customer display service.</summary>
public static class CustomerDisplayStrings
{
    public const string ResumeRefreshFailed = "Müşteri ekranı uykudan dönüşte yenilenemedi";
    public const string FailurePlacement = "Müşteri ekranı monitör değişikliğinden sonra yerleştirilemedi";
    public const string FailureApply = "Müşteri ekranı ayarı uygulanamadı";
    public const string LogShellReassertFailed = "Kasa penceresi kendi monitörüne geri alınamadı: {Failure}";
    public const string LogMediaCacheSkipped = "Müşteri ekranı görseli indirilemedi, atlandı: {MediaId}";
    public const string LogMediaRefreshFailed = "Müşteri ekranı görselleri yenilenemedi";
    public const string ThanksQrLabel = "Menümüzü telefonunuzdan inceleyin";
    public const string ConnectedCaption = "Müşteri ekranı bulundu";
    public const string ConnectedMessage = " bağlandı. Müşteri ekranı bu monitörde açılsın mı?";
    public const string ConnectedConfirm = "Müşteri ekranını aç";
}

/// <summary>How downloaded display media is written into its cache.</summary>
public static class CustomerDisplayMedia
{
    /// <summary>Added to a file's name while it is being written, before it is moved into place.</summary>
    public const string StagingSuffix = ".part";
}
