/*
 * Turkish strings for the first-run setup flow (business details, fiscal register choice, recovery
 * code, trial activation, error lines), plus logic that turns failures into a SetupProblem.
 * Describe sends an ApiException to a private overload, which picks a message by API error code,
 * status and detail and keeps the trace id. Timeouts, TLS authentication failures and other HTTP
 * failures get fixed sentences with no trace. RecoveryDocument builds the recovery-code file text,
 * and IsMissingContactError recognises rejections caused by an empty email or city. The class
 * holds no state.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Kurulum ekranının kullanıcıya gösterdiği Türkçe metinler.</summary>
public static class SetupTexts
{
    public const string Title = "Lokmo'yu kuralım";

    public const string Intro =
        "İki kısa adım. Diğer ayarlar önerilen değerlerle gelir; sonra Yönetim'den değiştirebilirsiniz.";

    public const string StepBusiness = "İşletmeniz";
    public const string StepReady = "Hazır";

    public const string BusinessName = "İşletme adı";
    public const string AdminName = "Adınız (yönetici)";
    /// <summary>
    /// The label asks for four digits. The private Describe maps InvalidInput to PinHint, so any
    /// input rejection reaches the user as the PIN rule.
    /// </summary>
    public const string PinLabel = "4 haneli yönetici PIN'i";
    public const string PinRepeatLabel = "PIN'i tekrar girin";
    public const string PinHint = "Programa bu PIN ile girersiniz. 1111, 1234 gibi kolay tahmin edilen PIN kabul edilmez.";

    public const string ShowAdvanced = "Ayarları şimdi değiştir";
    public const string HideAdvanced = "Önerilen ayarlarla devam et";

    /// <summary>
    /// The defaults are described in words only. If the real defaults change, this sentence must be
    /// edited to match.
    /// </summary>
    public const string DefaultsSummary =
        "Önerilen ayarlar: para birimi TL, KDV %10, servis ücreti yok, gün başlangıcı 05:00, " +
        "kasa adı \"Kasa 1\", şube \"Merkez\". Yedekler her gece otomatik alınır.";

    public const string AdvancedTitle = "Gelişmiş ayarlar";
    public const string OwnPassphrase = "Yedek parolasını kendim belirleyeceğim (isteğe bağlı, en az 12 karakter)";
    public const string OwnPassphraseRepeat = "Yedek parolası tekrar";
    /// <summary>
    /// The text promises a generated code. RecoveryCode.Generate in this namespace yields six
    /// four-character groups joined by dashes, 29 characters in all.
    /// </summary>
    public const string OwnPassphraseHint =
        "Boş bırakırsanız Lokmo güçlü bir kurtarma kodu üretir; kurulumdan sonra kaydedebilir ya da yazdırabilirsiniz.";

    public const string Finish = "Kurulumu tamamla";
    public const string Busy = "Lokmo kuruluyor…";
    public const string ProgressServer = "İşletme bilgileri kaydediliyor…";
    public const string ProgressDevice = "Bu bilgisayar kasa olarak tanıtılıyor…";

    public const string ReadyTitle = "Hazırsınız";

    public const string ReadyIntro =
        "Lokmo kullanıma hazır. Aşağıdakiler isteğe bağlıdır; şimdi ya da sonra yapabilirsiniz.";

    public const string OpenLokmo = "Lokmo'yu açın";
    public const string ShortcutsTitle = "İsterseniz şimdi, isterseniz sonra";
    public const string ShortcutMenu = "Menünüzü ekleyin";
    public const string ShortcutMenuHint = "Ürünler, fiyatlar, kategoriler";
    public const string ShortcutFloor = "Masa planını düzenleyin";
    public const string ShortcutFloorHint = "Salonlar ve masalar";
    public const string ShortcutPrinter = "Yazıcıyı bağlayın";
    public const string ShortcutPrinterHint = "Mutfak ve fiş yazıcıları";

    /// <summary>
    /// This is paired with ReadyBackupLineOwn. This variant points to saving or printing a
    /// generated code; the other says backups use the chosen passphrase.
    /// </summary>
    public const string ReadyBackupLineGenerated =
        "Yedekler her gece otomatik alınır. Kurtarma kodunuzu aşağıdan kaydedin ya da yazdırın.";

    public const string ReadyBackupLineOwn =
        "Yedekler her gece otomatik alınır ve belirlediğiniz parolayla şifrelenir.";

    // ---- Yazarkasa seçimi: hazır ekranından önce -------------------------

    public const string FiscalTitle = "Yazarkasanız var mı?";

    /// <summary>
    /// The text says orders cannot be closed until a register is connected or register-less mode is
    /// chosen. FiscalNoDeviceDone and FiscalTrialBody describe the register-less outcomes, where
    /// orders close with a non-fiscal information slip.
    /// </summary>
    public const string FiscalBody =
        "Satışlarınız mali fişle kesilir; yazarkasanızı bağlayana ya da yazarkasasız modu seçene kadar adisyonlar kapatılamaz.";

    public const string FiscalYes = "Evet, şimdi bağlayayım";
    public const string FiscalNotYet = "Henüz değil";

    public const string FiscalNotYetBody =
        "Yazarkasanızı sonra Yönetim → Bağlantılar → Yazarkasa'dan bağlayabilirsiniz. " +
        "Yazarkasanız yoksa ya da bağlayana kadar satış yapacaksanız yazarkasasız çalışabilirsiniz.";

    public const string FiscalNoDevice = "Yazarkasam yok / sonra bağlarım";
    public const string FiscalCancel = "Vazgeç";

    public const string FiscalNoDeviceDone =
        "Yazarkasasız mod açıldı: adisyonlar bilgi fişiyle kapanır, mali fiş kesilmez. " +
        "Yazarkasanızı Yönetim → Bağlantılar → Yazarkasa'dan istediğiniz zaman bağlayabilirsiniz.";

    public const string FiscalTrialBody =
        "Deneme sürümünde yazarkasa gerekmez: adisyonlar deneme/eğitim moduyla, bilgi fişiyle kapanır (mali değeri yoktur). " +
        "Satın aldıktan sonra yazarkasanızı Yönetim → Bağlantılar → Yazarkasa'dan bağlayın.";

    public const string RecoveryTitle = "Yedek anahtarı";

    public const string RecoveryIntro =
        "Bilgisayarınız bozulursa verilerinizi geri getirmek için bu anahtar lazım. Yazdırıp güvenli bir yerde saklayın.";

    public const string RecoverySave = "Dosyaya kaydet";
    public const string RecoveryPrint = "Yazdır";
    public const string RecoveryWritten = "Bir yere yazdım";
    public const string RecoveryShow = "Göster";
    public const string RecoveryHide = "Gizle";

    public const string RecoverySaved = "Kurtarma kodu kaydedildi.";
    /// <summary>
    /// {0} completes "saved:"; RecoverySaved is the variant without a slot.
    /// </summary>
    public const string RecoverySavedTo = "Kurtarma kodu kaydedildi: {0}";
    public const string RecoveryPrinted = "Kurtarma kodu yazıcıya gönderildi.";
    public const string RecoveryNotSaved = "Kurtarma kodu henüz kaydedilmedi.";

    public const string RecoveryUnavailable =
        "Bu bilgisayarda kayıtlı kurtarma kodu yok. Yedek parolasını aşağıdan değiştirerek yeni bir kod belirleyebilirsiniz.";

    public const string RecoverySaveFailed =
        "Dosya kaydedilemedi. Başka bir klasör seçip tekrar deneyin.";

    public const string RecoveryPrintFailed =
        "Yazdırılamadı. Yazıcıyı kontrol edip tekrar deneyin ya da dosyaya kaydedin.";

    /// <summary>
    /// This is the default file name, and the next line is a filter in the "description|pattern"
    /// form used by Windows file dialogs.
    /// </summary>
    public const string RecoveryFileName = "Lokmo-kurtarma-kodu.txt";
    public const string RecoveryFileFilter = "Metin dosyası (*.txt)|*.txt";

    /// <summary>Ana ekranda, kodu yazdırılmadan geçildiğinde gösterilen şerit.</summary>
    public const string ReminderBand =
        "Kurtarma kodunuzu kaydetmediniz. Yedeklerinizi başka bilgisayarda açmak için gerekir.";

    public const string ReminderAction = "Şimdi kaydet";

    /// <summary>Parola kutusunun altındaki buton (WPF ana uygulamadaki karşılığı aynı metin).</summary>
    public const string GeneratePassphrase = "Güçlü parola üret";

    /// <summary>Kurulum parola kutusu ekrandakiyle doluyken.</summary>
    public const string PassphraseAutofilled =
        "Mevcut parola bu bilgisayardaki kurtarma kodundan dolduruldu.";

    /// <summary>Deneme aktivasyon kodu; metinlerin uçtan uca taşınmış hali.</summary>
    public const string TrialSendCode = "Kod gönder";
    /// <summary>
    /// The hint below says verification starts by itself once all six digits are in.
    /// </summary>
    public const string TrialCodeLabel = "WhatsApp'a gelen 6 haneli kodu girin";
    public const string TrialCodeHint = "Kodun 6 hanesi girilince kendiliğinden doğrulanır.";
    public const string TrialMoreInfo = "Daha fazla bilgi (isteğe bağlı)";
    public const string TrialLessInfo = "Daha az bilgi";
    public const string TrialNeedKvkk =
        "Devam etmek için sözleşme ve aydınlatma kutusunu işaretleyin.";

    /// <summary>
    /// This is the message for what IsMissingContactError detects: a rejection because email or
    /// city was left empty.
    /// </summary>
    public const string TrialNeedsContact =
        "Denemeyi başlatmak için e-posta ve il bilgisi de gerekiyor. \"Daha fazla bilgi\" bölümüne yazıp tekrar deneyin.";

    public const string TrialVerifying = "Kod doğrulanıyor, deneme lisansı alınıyor…";

    public const string Retry = "Tekrar dene";

    public const string SupportWhatsAppDisplay = "0500 000 00 00";

    /// <summary>Hata satırlarının sonundaki, tıklanabilir adresi olmayan uzun biçim.</summary>
    public const string SupportLine = "Destek: WhatsApp 0500 000 00 00";

    /// <summary>
    /// SetupProblem.TraceText puts this prefix in front of a trace id.
    /// </summary>
    public const string TracePrefix = "Teknik iz: ";
    public const string ErrorRemote = "Kurulumu Lokmo'nun kurulu olduğu ana kasa bilgisayarında yapın.";

    public const string ErrorUnreachable =
        "Lokmo hizmetine ulaşılamadı. Bir dakika bekleyip tekrar deneyin; düzelmezse bilgisayarı yeniden başlatın.";

    public const string ErrorTimeout = "İşlem çok uzun sürdü. Tekrar deneyin.";

    public const string ErrorCertificate =
        "Güvenli bağlantı kurulamadı. Bilgisayarın tarih ve saatini kontrol edip tekrar deneyin.";

    public const string ErrorUnexpected =
        "Beklenmeyen bir sorun oldu. Tekrar deneyin; sürerse bize WhatsApp'tan yazın.";

    public const string ErrorAlreadySetUp = "Bu bilgisayarda kurulum zaten yapılmış. Programı kapatıp yeniden açın.";

    /// <summary>
    /// Arguments are inserted as given, with no trimming or blank check, unlike the business name
    /// in RecoveryDocument.
    /// </summary>
    public static string ReadyBusinessLine(string restaurant, string branch) =>
        $"İşletme: {restaurant} · Şube: {branch}";

    public static string ReadyAdminLine(string admin) => $"Yönetici: {admin}";

    /// <summary>Kurtarma kodu dosyasının içeriği.</summary>
    public static string RecoveryDocument(string businessName, string code, DateTimeOffset at)
    {
        // A blank business name prints "—"; otherwise it is trimmed. The time is converted to
        // local time and written as day.month.year hour:minute using Money.Turkish.
        var lines = new StringBuilder()
            .AppendLine("Lokmo — yedek kurtarma kodu")
            .AppendLine("============================")
            .AppendLine()
            .AppendLine($"İşletme: {(string.IsNullOrWhiteSpace(businessName) ? "—" : businessName.Trim())}")
            .AppendLine($"Üretildi: {at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish)}")
            .AppendLine();

        // The code gets its own line after the header block, followed by fixed instructions to
        // keep it private and use it to restore encrypted backups.
        return lines
            .AppendLine($"Kod: {code}")
            .AppendLine()
            .AppendLine("Bu kod şifreli yedek dosyalarını geri yüklemek için gerekir. Kimseyle paylaşmayın.")
            .AppendLine("Bilgisayarınızı değiştirirseniz yedek dosyalarını Lokmo'nun yedek klasöründen alıp")
            .AppendLine("önce programı kurun; sonra bu kodla \"Yönetici hesabını kurtar\" penceresinden geri yükleyin.")
            .ToString();
    }

    /// <summary>
    /// Order matters here. The wrapped AuthenticationException test must come before the plain
    /// HttpRequestException test, or a certificate or clock problem would read as "unreachable".
    /// Only ApiException results carry a trace id.
    /// </summary>
    public static SetupProblem Describe(Exception ex)
    {
        // api has static type ApiException, so this call binds to the private overload instead of
        // recursing.
        if (ex is ApiException api)
        {
            return Describe(api);
        }

        if (ex is TimeoutException)
        {
            return new SetupProblem(ErrorTimeout, null);
        }

        // This matches a bare AuthenticationException, or an HttpRequestException whose direct
        // InnerException is one. Deeper nesting falls through to ErrorUnreachable.
        if (ex is HttpRequestException { InnerException: AuthenticationException } or AuthenticationException)
        {
            return new SetupProblem(ErrorCertificate, null);
        }

        if (ex is HttpRequestException)
        {
            return new SetupProblem(ErrorUnreachable, null);
        }

        return new SetupProblem(ErrorUnexpected, null);
    }

    private static SetupProblem Describe(ApiException ex)
    {
        // Arms are tried in order: known codes first, then any status of 500 or above except 503
        // gets the generic sentence even when Detail is set. For 503 and statuses below 500, a
        // non-blank Detail becomes a sentence, otherwise ErrorTranslator's text is used. For
        // example, 502 with a detail gives ErrorUnexpected, while 503 with "Service paused" gives
        // "Service paused.".
        var message = ex.Code switch
        {
            ApiErrorCodes.RemoteBlocked => ErrorRemote,
            ApiErrorCodes.AlreadyProvisioned => ErrorAlreadySetUp,
            ApiErrorCodes.InvalidInput => PinHint,
            _ when (int)ex.Status is >= 500 and not 503 => ErrorUnexpected,
            _ => !string.IsNullOrWhiteSpace(ex.Detail)
                ? EnsureSentence(ex.Detail!)
                : ErrorTranslator.Translate(ex),
        };

        // A blank trace id becomes null, so TraceText returns null instead of a bare prefix.
        var trace = string.IsNullOrWhiteSpace(ex.TraceId) ? null : ex.TraceId;
        return new SetupProblem(message, trace);
    }

    /// <summary>
    /// The text is trimmed, then a period is added unless it ends with ., ! or ?. For example, "
    /// Try again " becomes "Try again.".
    /// </summary>
    private static string EnsureSentence(string text)
    {
        var trimmed = text.Trim();
        return trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? trimmed : trimmed + ".";
    }

    /// <summary>E-posta/il boş kalmışken verilen 400'ü "lütfen tekrar deneyin" demek kullanıcıyı çok oyalar.</summary>
    public static bool IsMissingContactError(Exception ex) =>
        ex is ApiException { Errors: { } errors } && errors.Keys.Any(k =>
            k.Equals("email", StringComparison.OrdinalIgnoreCase)
            || k.Equals("Email", StringComparison.OrdinalIgnoreCase)
            || k.Equals("city", StringComparison.OrdinalIgnoreCase))
        || (ex is ApiException { Detail: { } detail }
            && (detail.Contains("e-posta", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("posta", StringComparison.Ordinal)
                || detail.Contains("il ", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("il.", StringComparison.Ordinal)));
}

/// <summary>Kullanıcıya gösterilecek hata: sade bir cümle ve — varsa — destek kodu.</summary>
public sealed record SetupProblem(string Message, string? TraceId)
{
    /// <summary>
    /// Returns null with no trace id; otherwise TracePrefix plus the id, so "abc123" gives "Teknik
    /// iz: abc123".
    /// </summary>
    public string? TraceText => TraceId is null ? null : SetupTexts.TracePrefix + TraceId;
}
