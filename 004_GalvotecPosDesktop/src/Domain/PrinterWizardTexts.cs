/*
 * Holds the printer wizard texts. They cover scanning, sending test tickets, and naming the
 * printers found, plus a checklist for when none is found. They also cover a Turkish character
 * test, where the user picks the line printed correctly or switches to printing the letters as
 * images. Presets is the only member read from localized resources. It is filled once, when the
 * class first initializes, and the rest are fixed Turkish constants.
 */
using Galvotec.Pos.Desktop.Resources;
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Yazıcı sihirbazının ekran metinleri.
/// </summary>
public static class PrinterWizardTexts
{
    /// <summary>
    /// The four entries are read from Strings during type initialization. They keep the culture in
    /// effect at that moment, and a later culture change does not refresh them.
    /// </summary>
    public static readonly IReadOnlyList<string> Presets =
        [
            Strings.Printer_Preset_StarTsp650,
            Strings.Printer_Preset_Epson,
            Strings.Printer_Preset_Star,
            Strings.Printer_Preset_Utsource,
        ];

    public const string PhoneTicketNumber = "Telefon siparişi fişinde numara";
    public const string Columns = "Sütun";

    public const string AdvancedHeader = "Gelişmiş";
    public const string Add = "Yazıcı ekle";
    public const string Title = "Yazıcı ekle";
    public const string Scanning = "Yazıcılar aranıyor...";
    /// <summary>
    /// Tells the user that a printer left unnamed is not added.
    /// </summary>
    public const string Hint =
        "Deneme fişi basın, çıkan yazıcıya ad verin, kaydedin. Ad verilmeyen yazıcı eklenmez.";
    public const string Test = "Deneme fişi bas";
    public const string NamePlaceholder = "Yazıcının adı";
    public const string Save = "Kaydet";
    public const string Close = "Vazgeç";
    public const string Rescan = "Yeniden ara";
    public const string Advanced = "Gelişmiş: elle ekle";
    public const string NoneTitle = "Yazıcı bulunamadı";
    /// <summary>
    /// The numbering of the three checks is part of the texts themselves.
    /// </summary>
    public const string NoneCheck1 = "1. Yazıcı açık ve kağıdı takılı mı?";
    public const string NoneCheck2 = "2. Ağ kablosu takılı mı, yazıcı bu bilgisayarla aynı ağda mı?";
    public const string NoneCheck3 = "3. USB yazıcıysa sürücüsü Windows'ta kurulu mu?";
    public const string Sent = "Gönderildi. Fiş çıktı mı? Çıktıysa ad verin.";
    public const string NoAnswer = "Yanıt yok, açık mı?";
    public const string PreviewNote = "Bu pakette fiş yazıcıya gitmez, ekranda önizlenir.";
    public const string Testing = "Gönderiliyor...";
    public const string NameRequired = "Kaydetmek için en az bir yazıcıya ad verin.";
    /// <summary>
    /// Placeholder {0} is the number of printers added.
    /// </summary>
    public const string SavedFormat = "{0} yazıcı eklendi.";

    /// <summary>
    /// Kaydedilmiş yazıcıya Türkçe harf testi.
    /// </summary>
    public const string TurkishTest = "Türkçe harf denemesi";
    public const string TurkishPrompt =
        "Fişte harfleri doğru okunan satır hangisi? O satırın harfine dokunun.";
    public const string TurkishNone = "Hiçbiri doğru değil";
    /// <summary>
    /// Uses typographic quotes around the name of the image line on the ticket.
    /// </summary>
    public const string TurkishNoneHint =
        "Türkçe harfleri resim olarak basabiliriz. Fişin altındaki “Resim olarak” satırı doğru okunuyorsa bunu seçin.";
    public const string TurkishUseImages = "Türkçe harfleri resim olarak bas";
    public const string TurkishSentFormat = "{0} yazıcısına Türkçe harf denemesi gönderildi. Fişe bakıp doğru satırı seçin.";
    /// <summary>
    /// Placeholder {0} is the chosen line's label, while in the previous text {0} is the printer
    /// name.
    /// </summary>
    public const string TurkishSavedFormat = "{0} satırı kaydedildi. Türkçe harfler bundan sonra böyle basılır.";
    public const string TurkishImagesSaved = "Kaydedildi. Türkçe harfler bundan sonra resim olarak basılır.";
    /// <summary>
    /// This text and the next describe a choice that is saved only after Save is pressed. The saved
    /// texts above describe the choice once it is stored.
    /// </summary>
    public const string TurkishPickedFormat = "{0} satırı seçildi. Kaydet'e basınca kaydedilir.";
    public const string TurkishImagesPicked = "Resim olarak basılacak. Kaydet'e basınca kaydedilir.";

    /// <summary>
    /// The text tells the user that printing as images may make tickets slower.
    /// </summary>
    public const string TextAsImageHint =
        "Fişte Türkçe harfler bozuk çıkıyorsa açın. Fiş biraz daha yavaş basılabilir.";

    /// <summary>
    /// Yönetici işlem günlüğü: Türkçe harf denemesinde seçilen satır.
    /// </summary>
    public const string TurkishLetterChosenFormat = "Türkçe harf denemesinde seçilen satır: {0}";
}
