/*
 * Holds the texts for the manager PIN recovery window and the manager recovery code card. They
 * cover three routes: a code sent online, an offline recovery code, and a support call. Almost
 * every member is a fixed Turkish constant. Only RecoveryCodeDocument builds text at run time,
 * from localized resources. Several constants are composite format strings, and the caller must
 * fill their numbered placeholders in the order shown.
 */
using Galvotec.Pos.Desktop.Resources;
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// PIN kurtarma penceresi ve yönetici kurtarma kodu kartı metinleri.
/// </summary>
public static class PinRecoveryTexts
{
    /// <summary>
    /// Builds a plain-text card line by line with Environment.NewLine. It holds the title, the
    /// issue time converted to the machine's local zone in dd.MM.yyyy HH:mm form, and an intro
    /// line. Then comes the code, indented four spaces and framed by blank lines, and finally the
    /// footer. The code is inserted exactly as passed in.
    /// </summary>
    public static string RecoveryCodeDocument(string code, DateTimeOffset at) =>
        "GALVOTEC Pos — " + Strings.PinRecovery_RecoveryKitDocTitle + Environment.NewLine +
        Strings.PinRecovery_RecoveryKitDocIssued + at.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + Environment.NewLine +
        Strings.PinRecovery_RecoveryKitDocCodeIntro + Environment.NewLine +
        Environment.NewLine +
        "    " + code + Environment.NewLine +
        Environment.NewLine +
        Strings.PinRecovery_RecoveryKitDocFooter + Environment.NewLine;

    public const string ForgotLink = "PIN'imi unuttum";

    public const string Title = "Yönetici PIN'ini yenile";
    public const string ChooseIntro =
        "Garson ya da kasiyerseniz yöneticinizden PIN'inizi sıfırlamasını isteyin. " +
        "İşletme sahibi ya da yöneticiyseniz aşağıdaki yollardan birini seçin.";

    public const string ChooseCloud = "Telefonuma ve e-postama kod gönder";
    public const string ChooseCloudHint = "Kod, Pelrito'ya kayıtlı WhatsApp numaranıza ve e-posta adresinize gider. İnternet gerekir.";
    public const string ChooseRecoveryCode = "Kurtarma kodumu gireceğim";
    /// <summary>
    /// The 24-character length appears only in this text, so it must be kept in step with the real
    /// code format by hand.
    /// </summary>
    public const string ChooseRecoveryCodeHint = "Kurtarma Kiti'nde ya da yazdırdığınız kâğıtta bulunan 24 karakterlik kod. İnternet gerekmez.";
    public const string ChooseSupport = "GALVOTEC desteğini arayacağım";
    public const string ChooseSupportHint = "Kod gelmiyorsa ve kurtarma kodunuz yoksa. Destek önce işletme sahibi olduğunuzu doğrular.";

    public const string CloudUnavailable = "Bu kasada çevrim içi kurtarma şu an kullanılamıyor (lisans ya da internet).";
    public const string RecoveryCodeMissing = "Bu kasa için henüz kurtarma kodu oluşturulmamış.";

    public const string CodeSentPrefix = "Kodu gönderdik:";
    public const string CodeNotSent = "Pelrito'ya kayıtlı telefon ya da e-posta bulunamadı veya kod gönderilemedi. GALVOTEC desteğini arayın ve aşağıdaki destek numarasını okuyun.";
    public const string EnterCode = "Gelen 6 haneli kodu yazın";
    public const string VerifyButton = "Doğrula";
    public const string ResendButton = "Kodu yeniden gönder";
    public const string NoCodeButton = "Kod gelmedi, desteği arayacağım";

    public const string SupportIntro =
        "GALVOTEC desteğini arayın. Destek sizden işletme bilgilerinizi doğrulamak için birkaç soru soracak, sonra aşağıdaki destek numarasını isteyecek.";
    public const string SupportCodeLabel = "Destek numarası";
    /// <summary>
    /// The 15-minute validity is only stated here. If the real limit changes, this text must be
    /// updated to match.
    /// </summary>
    public const string SupportWaitHint = "Destek onay verdikten sonra \"Onay geldi mi?\" düğmesine basın. Numara 15 dakika geçerlidir.";
    public const string CheckApprovalButton = "Onay geldi mi?";
    public const string StillPending = "Onay henüz gelmedi. Destekle görüşmeniz bitince yeniden deneyin.";
    public const string Rejected = "Destek bu isteği onaylamadı. Gerekirse baştan başlayın.";
    public const string Expired = "İsteğin süresi doldu. Baştan başlayın.";
    /// <summary>
    /// Ends with a label and a trailing space so that a support contact can be appended straight
    /// after it.
    /// </summary>
    public const string SupportOffline =
        "Kasa internete bağlı değil. GALVOTEC desteğini arayın; destek sizinle birlikte kurtarma kodunu ya da kurulumu kontrol eder. Destek: ";

    /// <summary>
    /// Tells the user that dashes in the recovery code may be left out.
    /// </summary>
    public const string EnterRecoveryCode = "Kurtarma kodunu yazın (tireler isteğe bağlı)";
    public const string PickManager = "PIN'i yenilenecek yönetici";
    /// <summary>
    /// The 4–8 digit range is stated only in the text. It should match whatever rule the PIN entry
    /// actually enforces.
    /// </summary>
    public const string NewPinStep = "Yeni PIN'i yazın (4–8 rakam)";
    public const string RepeatPinStep = "Yeni PIN'i tekrar yazın";
    public const string PinMismatch = "İki PIN aynı değil. Yeniden yazın.";
    /// <summary>
    /// Shown when every digit of the new PIN is the same.
    /// </summary>
    public const string PinWeak = "Tüm rakamları aynı olan PIN kullanılamaz.";
    public const string SaveButton = "PIN'i kaydet";
    public const string Back = "Geri";

    public const string NoManagers = "Bu kasada etkin yönetici bulunamadı. GALVOTEC destek ile görüşün.";
    public const string DoneTitle = "Yeni PIN kaydedildi";
    /// <summary>
    /// Placeholder {0} is the person the new PIN was saved for.
    /// </summary>
    public const string DoneText = "{0} için yeni PIN kaydedildi. Giriş ekranında yeni PIN'inizle girebilirsiniz.";
    public const string NewCodeWarning =
        "Kullandığınız kurtarma kodu artık geçersiz. Yeni kurtarma kodunuz aşağıda; yalnız şimdi gösterilir. Yazdırın ya da güvenli bir yere not edin ve Kurtarma Kiti'ne ekleyin.";
    public const string SaveToFile = "Dosyaya kaydet";
    public const string FileName = "Pelrito-yonetici-kurtarma-kodu.txt";
    /// <summary>
    /// Uses the description|pattern form that file dialog filters expect. Each extra filter would
    /// need another pipe-separated pair.
    /// </summary>
    public const string FileFilter = "Metin dosyası|*.txt";
    public const string Close = "Kapat";

    public const string ResetPinTitle = "PIN sıfırlandı";
    /// <summary>
    /// Placeholder {0} is the person and {1} is the temporary PIN. The line breaks are written as
    /// \n, not Environment.NewLine.
    /// </summary>
    public const string TemporaryPinMessage =
        "{0} için geçici PIN: {1}\n\nBu PIN'i kişiye söyleyin. İlk girişte kendi PIN'ini belirlemesi istenecek. Geçici PIN bir daha gösterilmez.";
    /// <summary>
    /// Explains that leaving the field empty produces a 6-digit temporary PIN.
    /// </summary>
    public const string PinFieldHint = "Boş bırakıp \"PIN sıfırla\"ya basarsanız 6 haneli geçici PIN üretilir.";

    public const string RecoveryCardTitle = "Yönetici kurtarma kodu";
    public const string RecoveryCardHint =
        "Yönetici PIN'i unutulursa internet olmadan da içeri girmeyi sağlar. Kodu yazdırıp Kurtarma Kiti'yle birlikte güvenli bir yerde saklayın.";
    public const string RecoveryMissing = "Henüz kurtarma kodu yok. Bir tane oluşturmanızı öneririz.";
    /// <summary>
    /// Placeholder {0} takes a date-time value and is formatted inline as dd.MM.yyyy HH:mm.
    /// Placeholder {1} is appended directly after it, inside the parentheses, so the caller must
    /// supply any separator or an empty string.
    /// </summary>
    public const string RecoveryExists = "Kurtarma kodu var (oluşturma: {0:dd.MM.yyyy HH:mm}{1}).";
    public const string RecoveryCreate = "Kurtarma kodu oluştur";
    public const string RecoveryRenew = "Yeni kod oluştur";
    public const string RecoveryCreated =
        "Yeni kurtarma kodu oluşturuldu. Önceki kod artık geçersiz. Kodu yazdırın ya da dosyaya kaydedin; bir daha gösterilmez.";
    public const string RecoveryAction = "Kurtarma kodu oluşturma";
}
