/*
 * Holds the fixed Turkish wording for the desktop app's server-connection screens. These cover the
 * status checklist, the server-starting wait screen, the unreachable-server screen with its
 * reasons and actions, and the screen that pairs an extra register with the main register. Every
 * member is a compile-time constant except two small formatters, so nothing here keeps state or
 * needs a call order. Several texts come as main-register and extra-register pairs, and a few
 * carry {0} placeholders that callers fill in.
 */
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Bağlantı ekranı metinleri — yalın Türkçe.</summary>
public static class ConnectionTexts
{
    /// <summary>
    /// These are const fields, so their values are copied into every assembly that reads them at
    /// compile time; reworded text reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const string Title = "Sunucu bağlantısı";
    /// <summary>
    /// The property pattern matches only a non-null value, so null gives the bare trial label. For
    /// example, 3 gives "14 gün ücretsiz deneme — kalan: 3 gün". Zero or negative counts are
    /// printed as they are, with no clamping.
    /// </summary>
    public static string LicenseTrial(int? days) => days is { } d
        ? $"{"14 gün ücretsiz deneme — kalan: "}{d}{" gün"}"
        : "14 gün ücretsiz deneme";

    /// <summary>
    /// The main-register intro says the server on this computer is being checked, while the
    /// terminal intro says this computer is reaching the main register over the local network.
    /// </summary>
    public const string IntroMain = "Lokmo bu bilgisayardaki yerel sunucuyu denetliyor. İnternet gerekmez.";

    public const string IntroTerminal = "Lokmo aynı ağdaki ana kasaya bağlanıyor. İnternet gerekmez; ana kasa açık ve aynı ağda olmalı.";

    /// <summary>
    /// This row label has a terminal counterpart just below, so the first checklist row names
    /// either the local server or the main register.
    /// </summary>
    public const string StepServerMain = "Yerel sunucu";

    public const string StepServerTerminal = "Ana kasa";

    public const string StepDatabase = "Veritabanı";

    public const string StepLicense = "Lisans durumu";

    /// <summary>
    /// The cloud step is a separate row from the server row, and its offline text states that the
    /// till keeps working without internet.
    /// </summary>
    public const string StepCloud = "İnternet / Lokmo bulutu";

    public const string ServerFound = "Bulundu";

    public const string ServerSearching = "Aranıyor…";

    public const string ServerNotFound = "Ulaşılamadı";

    public const string DatabaseReady = "Hazır";

    public const string DatabaseWaiting = "Açılıyor…";

    public const string DatabaseFailed = "Hazır değil";

    public const string CloudOk = "Bağlı";

    /// <summary>
    /// This text tells the user that license and backup sync wait for the internet, not that the
    /// till stops.
    /// </summary>
    public const string CloudOffline = "Bağlantı yok — kasa yine çalışır; lisans ve yedek internet gelince eşitlenir.";

    public const string CloudPending = "Arka planda denetleniyor";

    public const string Waiting = "Bekliyor";

    public const string LicenseActive = "Etkin";

    public const string LicenseNotActivated = "Etkinleştirilmemiş";

    /// <summary>
    /// These two texts cover a license that has not been checked yet: the setup choice before
    /// installation, or a check deferred until after login.
    /// </summary>
    public const string LicenseSetup = "Kurulumda seçilecek (lisans anahtarı ya da 14 gün ücretsiz deneme)";

    public const string LicenseUnknown = "Girişten sonra denetlenecek";

    // ── Sunucu açılıyor ekranı ──────────────────────────────────────────────────────
    public static string StartingElapsed(int seconds) => $"{seconds}{" sn geçti"}";

    /// <summary>
    /// These texts belong to the wait screen shown while the server is still coming up, and each
    /// one describes a different reason for the wait.
    /// </summary>
    public const string StartingTitle = "Sunucu açılıyor…";

    public const string StartingBody = "Lokmo sunucusu hazırlanıyor. Bu ekran hazır olunca kendiliğinden geçer.";

    public const string StartingBoot = "Bilgisayar yeni açıldı; Lokmo sunucusu birkaç dakika içinde kendiliğinden başlar.";

    public const string StartingDatabase = "Veritabanı açılıyor…";

    public const string StartingInitializing = "Veriler hazırlanıyor…";

    public const string StartingMaintenance = "Yedekten geri yükleme sürüyor. Bitince kendiliğinden bağlanır.";

    public const string StartingUpdate = "Lokmo güncelleniyor. Yaklaşık 1–2 dakika sürer; verileriniz korunuyor.";

    /// <summary>
    /// The two-minute figure is written into the text itself, so it does not follow any timeout
    /// value set in code.
    /// </summary>
    public const string StartingTimedOut = "Sunucu 2 dakikada açılmadı.";

    // ── Sunucuya ulaşılamıyor ───────────────────────────────────────────────────────
    public const string UnreachableTitle = "Sunucuya ulaşılamıyor";

    /// <summary>
    /// This note states that an unreachable server is a local machine or in-house network problem,
    /// not an internet one.
    /// </summary>
    public const string UnreachableNote = "Bu bir internet sorunu değil: Lokmo internetsiz çalışır. Sorun yerel sunucuda ya da restoran içi ağdadır (modem/switch, kablo, Wi-Fi).";

    /// <summary>
    /// The service texts come as a pair: one for a service that exists but is stopped, and one for
    /// a service that is not installed on this computer.
    /// </summary>
    public const string ReasonServiceStopped = "Lokmo sunucusu bu bilgisayarda çalışmıyor. İnternetle ilgisi yok; sunucuyu başlatın ya da bilgisayarı yeniden başlatın.";

    public const string ReasonServiceMissing = "Bu bilgisayarda Lokmo sunucusu bulunamadı. Kurulumu yeniden çalıştırın ya da destek isteyin.";

    public const string ReasonRefusedTerminal = "Ana kasa yanıt vermiyor. İnternet gerekmez: ana kasa bilgisayarının açık ve Lokmo'nun çalışır olduğundan emin olun.";

    public const string ReasonTimeout = "Ana kasaya restoran içi ağ üzerinden ulaşılamıyor (internet gerekmez). Modem/switch açık mı, bu bilgisayarın ağ kablosu takılı ya da Wi-Fi bağlı mı denetleyin; ana kasa açık olmalı.";

    /// <summary>
    /// Certificate mismatch has two wordings. A terminal is told to re-pair with the main register,
    /// and the main register is told its local server was reinstalled.
    /// </summary>
    public const string ReasonCertificateTerminal = "Ana kasa tanınamadı (yeniden kurulmuş olabilir). Bu kasayı ana kasayla yeniden eşleştirin.";

    public const string ReasonCertificateMain = "Yerel sunucu yeniden kurulmuş; bağlantı yenilenemedi.";

    public const string ReasonStartFailed = "Lokmo sunucusu açıldı ama başlatılamadı. Destek ekibimize ulaşın.";

    public const string ReasonDatabase = "Veritabanı açılamadı. Bilgisayarı yeniden başlatmayı deneyin; düzelmezse destek ekibimize ulaşın.";

    public const string ReasonNotLokmo = "Bu adreste Lokmo sunucusu yok. Sunucu adresini denetleyin.";

    public const string ReasonNoAddress = "Bu kasa henüz bir ana kasaya bağlanmadı.";

    public const string Retry = "Tekrar dene";

    public const string StartService = "Lokmo sunucusunu başlat";

    /// <summary>
    /// Starting the service asks for Windows administrator consent. The busy, denied and failed
    /// texts below cover the outcomes of that request.
    /// </summary>
    public const string StartServiceHint = "Windows yönetici onayı ister.";

    public const string StartServiceBusy = "Lokmo sunucusu başlatılıyor…";

    public const string StartServiceDenied = "Yönetici onayı verilmedi; sunucu başlatılmadı. Bilgisayarın yönetici hesabıyla yeniden deneyin ya da bilgisayarı yeniden başlatın.";

    public const string StartServiceFailed = "Sunucu başlatılamadı. Bilgisayarı yeniden başlatmayı deneyin; düzelmezse destek ekibimize ulaşın.";

    public const string ChangeAddress = "Sunucu adresini değiştir";

    public const string Repair = "Ana kasayla yeniden eşleştir";

    public const string Support = "Destek: WhatsApp 0500 000 00 00";

    /// <summary>
    /// These two texts are the labels of one toggle that shows or hides the technical details.
    /// </summary>
    public const string TechnicalShow = "Teknik ayrıntı";

    public const string TechnicalHide = "Teknik ayrıntıyı gizle";

    // ── Ana kasaya bağlan ───────────────────────────────────────────────────────────
    public const string ConnectTitle = "Ana kasaya bağlan";

    /// <summary>
    /// These texts belong to the screen where this computer joins a main register as an extra
    /// register, either through network discovery or by a manually typed address.
    /// </summary>
    public const string ConnectIntro = "Bu bilgisayar ek kasa olarak ana kasaya bağlanacak. Ana kasa açık ve aynı ağda olmalı.";

    public const string ConnectSearching = "Ağda ana kasa aranıyor…";

    public const string ConnectSearchAgain = "Yeniden ara";

    public const string ConnectNoneFound = "Ağda ana kasa bulunamadı. Ana kasanın açık olduğundan emin olun ya da adresi kendiniz girin.";

    public const string ConnectFoundOne = "Ana kasa bulundu";

    public const string ConnectManual = "Adresi kendim gireyim";

    public const string ConnectAddress = "Ana kasa adresi";

    /// <summary>
    /// The address in this hint is only an example of the format the user should type.
    /// </summary>
    public const string ConnectAddressHint = "Ana kasada Yönetim → Cihazlar ekranında yazar (ör. 192.168.1.10).";

    public const string ConnectCheckAddress = "Adresi dene";

    public const string ConnectCode = "Eşleştirme kodu";

    /// <summary>
    /// The six-digit code is read on the main register and typed here; the invalid, wrong-attempt
    /// and expired texts below all refer to it.
    /// </summary>
    public const string ConnectCodeHint = "Ana kasada Yönetim → Cihazlar → \"Yeni kasa ekle\" düğmesine basın; ekranda çıkan 6 haneli kodu buraya yazın.";

    public const string Connect = "Bağlan";

    public const string Connecting = "Bağlanıyor…";

    public const string ConnectThisPc = "Sunucu bu bilgisayarda (ana kasa)";

    public const string ConnectCodeInvalid = "Kod yanlış. Ana kasadaki 6 haneli kodu kontrol edip yeniden yazın.";

    /// <summary>
    /// {0} is a format placeholder for the remaining attempt count, so this text must go through
    /// string.Format before display.
    /// </summary>
    public const string ConnectCodeWrongAttempts = "Kod yanlış. {0} deneme hakkı kaldı; ana kasadaki 6 haneli kodu kontrol edip yeniden yazın.";

    public const string ConnectCodeExpired = "Kodun süresi doldu, kod kullanıldı ya da çok kez yanlış girildi. Ana kasada Yönetim → Cihazlar → \"Yeni kasa ekle\" ile yeni kod alın.";

    /// <summary>
    /// {0} is filled with the rejection reason reported by the main register.
    /// </summary>
    public const string ConnectRejected = "Ana kasa bu kasayı eklemedi: {0}";

    public const string ConnectNoActiveCode = "Ana kasada etkin eşleştirme kodu yok. Yönetim → Cihazlar → \"Yeni kasa ekle\" ile kod alın.";

    public const string ConnectVerifyFailed = "Ana kasa doğrulanamadı; bağlantı kurulmadı. Ağınızda araya giren bir cihaz olabilir. Destek ekibimize ulaşın.";

    public const string ConnectUnreachable = "Bu adreste ana kasaya ulaşılamadı.";

    public const string ConnectFingerprintTitle = "Güvenlik kodunu karşılaştırın";

    /// <summary>
    /// {0} receives the security code this computer sees. The \n\n pairs set it apart on its own
    /// lines so the user can compare it with the code on the main register.
    /// </summary>
    public const string ConnectFingerprintQuestion = "Bu bilgisayarın gördüğü güvenlik kodu:\n\n{0}\n\nAna kasadaki eşleştirme ekranında, 6 haneli kodun altında yazan güvenlik koduyla aynı mı?\n\nAna kasada güvenlik kodu görünmüyorsa önce ana kasayı güncelleyin.";

    public const string ConnectFingerprintYes = "Evet, aynı";

    public const string ConnectFingerprintNo = "Hayır, farklı";

    /// <summary>
    /// This text says the pairing code was not used up, so the user can retry with the same code
    /// after checking the network.
    /// </summary>
    public const string ConnectFingerprintRejected = "Güvenlik kodu ana kasadakiyle aynı değil; bağlantı kurulmadı ve kod kullanılmadı. 6 haneli kodu doğru yazdığınızdan emin olun. Bu bilgisayarın ana kasayla aynı ağda olduğunu kontrol edip yeniden deneyin. Sorun sürerse destek ekibimize ulaşın.";

    public const string ConnectMainSetupPending = "Ana kasada ilk kurulum henüz yapılmamış. Önce ana kasa bilgisayarında Lokmo'yu açıp kurulumu tamamlayın.";

    /// <summary>
    /// This hint describes the older pairing path, where the main register's admin PIN introduces
    /// this register after the connection is made.
    /// </summary>
    public const string ConnectLegacyHint = "Bağlandıktan sonra ana kasanın yönetici PIN'i ile bu kasayı tanıtacaksınız.";

    public const string ThisComputer = "Bu bilgisayar";

    public const string DefaultServerName = "Lokmo sunucusu";

    public const string ServerSetupPending = "Lokmo sunucusu — kurulum bekliyor";

    public const string LocalNotFound = "Bu bilgisayarda çalışan Lokmo sunucusu bulunamadı.";
}
