/*
 * Holds the Turkish wording for the easy-mode admin screens as string constants. It covers
 * starting an empty menu, categories and products, weighed products and scale barcode settings,
 * spreadsheet paste, bulk price change, halls and tables, and option groups. Entries with {0}, {1}
 * and so on are composite format strings, so the arguments passed must cover every index used.
 * Because the members are const, their values are copied into each referencing assembly at compile
 * time, so an edited text appears there only after that assembly is rebuilt.
 */
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Yönetim ekranlarının kolay modu için pencere metinleri (TR).
/// <para>
/// İLKE: teknik dille değil, dükkânın kendi dilinde yazılır.
/// </para>
/// </summary>
public static class EasyAdminTexts
{
    /// <summary>
    /// These are generic button captions. Delete and ScaleRemove hold the same text but are
    /// separate constants, so editing one leaves the other unchanged.
    /// </summary>
    public const string Back = "Geri dön";
    public const string Cancel = "Vazgeç";
    public const string Save = "Kaydet";
    public const string Delete = "Sil";
    public const string Copy = "Kopyala";
    public const string Edit = "Düzenle";
    public const string Rename = "Adını değiştir";
    public const string MoveUp = "Yukarı taşı";
    public const string MoveDown = "Aşağı taşı";

    /// <summary>
    /// AdvancedHint names the fields grouped under this caption: tax, barcode, short code, open
    /// price, portion and photo. If a field enters or leaves that group, the list in the hint needs
    /// the same edit.
    /// </summary>
    public const string Advanced = "Gelişmiş ayarlar";
    public const string AdvancedHint =
        "KDV, barkod, kısa kod, açık fiyat, porsiyon ve fotoğraf. Bilmiyorsanız dokunmayın; varsayılanlar çalışır.";

    /// <summary>
    /// This has one slot: string.Format(Saved, "Latte") gives "Kaydedildi: Latte". Calling
    /// string.Format with no argument throws FormatException, because {0} has nothing to fill it.
    /// </summary>
    public const string Saved = "Kaydedildi: {0}";

    /// <summary>
    /// The example uses a comma as the decimal mark. Under tr-TR parsing, "85,50" reads as 85.5.
    /// Under the invariant culture the comma is a group separator, and the same text would not read
    /// as 85.5.
    /// </summary>
    public const string NumberHint = "Rakamla yazın, örnek: 85 ya da 85,50.";

    // ── Boş ekran ────────────────────────────────────────────────────────
    public const string MenuEmptyTitle = "Menünüz henüz boş";
    /// <summary>
    /// The empty-menu text points to three ways to start. Each way has a caption and a description
    /// below: template, paste and manual.
    /// </summary>
    public const string MenuEmptyText =
        "Aşağıdakilerden birini seçin; birkaç dakikada satışa hazır olursunuz. Sonradan her şeyi değiştirebilirsiniz.";

    /// <summary>
    /// This caption and the StartTemplateText after it form one pair. The paste pair and the manual
    /// pair follow the same caption-then-description pattern.
    /// </summary>
    public const string StartTemplate = "Hazır menüyle başla";
    public const string StartTemplateText =
        "Kafe, restoran, döner veya pastane menüsünü seçin, fiyatları kendinize göre düzeltin.";
    public const string StartPaste = "Excel'den yapıştır";
    public const string StartPasteText =
        "Excel'deki ürün adı ve fiyat sütunlarını kopyalayıp buraya yapıştırın.";
    public const string StartManual = "Kendim ekleyeceğim";
    public const string StartManualText =
        "Önce bir kategori (ör. İçecekler) açın, sonra ürünleri ad ve fiyatla ekleyin.";

    // ── Komutlar ─────────────────────────────────────────────────────────
    public const string CmdTemplates = "Hazır menü";
    /// <summary>
    /// This is the command caption for both spreadsheet paste and typed lists, matching PasteTitle
    /// further down.
    /// </summary>
    public const string CmdPaste = "Excel'den / listeden ekle";
    public const string CmdPriceChange = "Toplu fiyat değiştir";
    /// <summary>
    /// This is the caption for showing items that are taken off sale. NotOnSale is the matching
    /// label for such a row.
    /// </summary>
    public const string ShowInactive = "Satışta olmayanları göster";

    // ── Kategoriler ──────────────────────────────────────────────────────
    public const string Categories = "Kategoriler";
    public const string AddCategory = "Kategori ekle";
    public const string NewCategory = "Yeni kategori";
    public const string EditCategory = "Kategoriyi düzenle";
    public const string CategoryName = "Kategori adı";
    /// <summary>
    /// The caption explains what the colour is for: the top stripe of the product card on the till
    /// screen.
    /// </summary>
    public const string CategoryColor = "Renk (kasada ürün kartının üst çizgisi)";
    public const string CategoryNameRequired = "Kategori adını yazın (ör. İçecekler).";
    /// <summary>
    /// The escaped quotes \" put the name inside double quotes. With "İçecekler" the result is
    /// "\"İçecekler\" adında bir kategori zaten var." as shown on screen.
    /// </summary>
    public const string CategoryExists = "\"{0}\" adında bir kategori zaten var.";
    public const string NotOnSale = "Satışta değil";
    /// <summary>
    /// Turkish keeps the noun singular after a number, so this one format serves any count: 1 gives
    /// "1 ürün" and 12 gives "12 ürün".
    /// </summary>
    public const string ProductCountFormat = "{0} ürün";

    // ── Ürünler ──────────────────────────────────────────────────────────
    public const string ProductsHeader = "Ürünler";
    public const string NoCategorySelected = "Soldan bir kategori seçin ya da yeni kategori ekleyin.";
    public const string CategoryEmpty =
        "Bu kategoride henüz ürün yok. Yukarıya ürün adını ve fiyatını yazıp Ekle'ye basın.";

    public const string QuickName = "Ürün adı";
    public const string QuickPrice = "Fiyat (₺)";
    public const string QuickAdd = "Ekle";
    /// <summary>
    /// The % before {0} is literal text, not a format specifier. string.Format(QuickHint, 10) gives
    /// "KDV %10". The hint also says the kitchen ticket routing comes from the category.
    /// </summary>
    public const string QuickHint =
        "Yalnız ad ve fiyat yeterli. KDV %{0}; mutfak fişi kategoriden gelir. Ayrıntı için ürünün adına tıklayın.";

    /// <summary>
    /// ColPrice repeats the QuickPrice text but is a separate constant, so the column header and
    /// the quick-entry label can change independently.
    /// </summary>
    public const string ColProduct = "Ürün";
    public const string ColPrice = "Fiyat (₺)";
    public const string ColOnSale = "Satışta";
    public const string HasPortions = "Porsiyonlu";

    public const string ProductNameRequired = "Ürün adını yazın.";
    public const string ProductPriceInvalid = "Fiyatı rakamla yazın, örnek: 85 ya da 85,50.";
    /// <summary>
    /// The wording limits the duplicate-name rule to the current category. It also offers two ways
    /// out: choose a different name, or change the price already in the list.
    /// </summary>
    public const string ProductExists =
        "Bu kategoride \"{0}\" zaten var. Farklı bir ad yazın ya da listedeki fiyatı değiştirin.";
    /// <summary>
    /// This takes two arguments. The second appears in parentheses after the quoted name, and
    /// calling string.Format with only one argument throws FormatException.
    /// </summary>
    public const string ProductAdded = "\"{0}\" eklendi ({1}).";
    public const string PriceSaved = "\"{0}\" fiyatı {1} oldu.";
    public const string Activated = "\"{0}\" yeniden satışta.";
    /// <summary>
    /// The parenthetical explains what taking an item off sale means: it no longer appears at the
    /// till.
    /// </summary>
    public const string Deactivated = "\"{0}\" satıştan kaldırıldı (kasada görünmez).";
    public const string Copied = "\"{0}\" kopyalandı. Adını ve fiyatını düzeltebilirsiniz.";
    /// <summary>
    /// The leading space lets the suffix be appended directly: "Latte" + CopySuffix gives "Latte
    /// (kopya)". Copied then tells the user to fix the name and price of the copy.
    /// </summary>
    public const string CopySuffix = " (kopya)";
    public const string NeedCategoryFirst = "Önce bir kategori ekleyin (ör. İçecekler).";
    /// <summary>
    /// This message is for when no VAT rate is available to assign. It sends the user to support
    /// rather than to a settings screen.
    /// </summary>
    public const string NoTaxRate = "KDV oranı tanımlı değil. Destek ile görüşün.";

    // ── Ürün penceresi ───────────────────────────────────────────────────
    public const string EditProduct = "Ürünü düzenle";
    public const string NewProduct = "Yeni ürün";
    public const string Category = "Kategori";
    public const string OnSaleLong = "Satışta (kasada görünür)";
    public const string OpenPriceLong = "Fiyatı satış anında sorulsun";

    // ── Terazi / kiloyla satılan ürün ────────────────────────────────────
    public const string WeighedLong = "Kiloyla satılır (tartılı ürün; fiyat 1 kg fiyatıdır)";
    /// <summary>
    /// This is the label for the product code that the scale prints inside its label barcode.
    /// ScalePluHint and ScalePluInvalid spell out the same format.
    /// </summary>
    public const string ScalePlu = "Terazi ürün kodu (PLU)";
    public const string ScalePluHint = "Terazinin bastığı etiket barkodundaki ürün kodu. Yalnız rakam, en çok 6 hane.";
    public const string CmdScaleExport = "Terazi listesi";
    public const string CmdScaleExportTip =
        "Kiloyla satılan ürünleri (PLU, ad, kg fiyatı) terazi programına aktarmak için CSV dosyası olarak kaydeder.";
    public const string ScaleExportNone =
        "Terazi ürün kodu girilmiş, kiloyla satılan ürün yok. Ürün kartında \"Kiloyla satılır\" ve \"Terazi ürün kodu\"nu doldurun.";
    /// <summary>
    /// The first slot is the number of exported products, and the second is shown after the colon.
    /// </summary>
    public const string ScaleExportDone = "{0} ürün terazi listesine yazıldı: {1}";
    /// <summary>
    /// File-dialog filter syntax separates display text and pattern with '|'. This string is one
    /// pair. WinForms and WPF dialogs throw ArgumentException when the parts separated by '|' do
    /// not form complete pairs.
    /// </summary>
    public const string ScaleExportFilter = "CSV dosyası (*.csv)|*.csv";
    /// <summary>
    /// The text states the rule: digits only, at most six, and not zero. By that wording, "123456"
    /// fits, while "1234567", "12a" and "0" do not.
    /// </summary>
    public const string ScalePluInvalid = "Terazi ürün kodu yalnız rakam olmalı (en çok 6 hane, 0 olamaz).";

    // ── Terazi barkod ayarı (GS1 önek → ağırlık/tutar) ───────────────────
    // GS1 varsayılanı hazır gelir; teraziyle uyuşmayan işletme örnek etiketi okutup kendi önekini öğretir
    public const string CmdScaleSettings = "Terazi ayarı";
    public const string ScaleTitle = "Terazi barkodu ayarı";
    /// <summary>
    /// The + joins literals, so the compiler folds them into a single constant. The text relies on
    /// the GS1 rule that prefixes 20–29 are for in-store use.
    /// </summary>
    public const string ScaleIntro =
        "Terazinin bastığı etiket barkodu (EAN-13) önekine göre çözülür. GS1 standardında 20–29 önekleri " +
        "mağaza içi kullanım içindir. Ayar bu mağazanın bütün kasalarında geçerlidir.";
    public const string ScaleRules = "Önek kuralları";
    /// <summary>
    /// The hint allows two prefix notations: a range such as 20-26 or a comma list such as 27,28.
    /// It also states that a prefix without a rule is read as an ordinary barcode.
    /// </summary>
    public const string ScaleRulesHint = "Önek: 20 ile 29 arası, aralık (20-26) ya da virgülle (27,28). " +
        "Kuralı olmayan önek sıradan barkod sayılır.";
    public const string ScaleAddRule = "Kural ekle";
    public const string ScaleRemove = "Sil";
    public const string ScaleCustomFormat = "Mağazaya özel biçim";
    /// <summary>
    /// The digit budget in the hint works out as follows. Of 13 digits, 2 are the prefix and 1 is
    /// the EAN check digit, which leaves 10 for product code plus value, for example 5 + 5. With
    /// the price check digit option, one more digit goes before the value, for example 4 + 1 + 5.
    /// </summary>
    public const string ScaleCustomHint = "Yalnız bir kural \"Mağazaya özel biçim\"e bağlıysa kullanılır. " +
        "Önek (2) + ürün kodu + değer + kontrol hanesi = 13 hane.";
    public const string ScaleCustomPlu = "Ürün kodu hanesi";
    public const string ScaleCustomValue = "Değer hanesi";
    public const string ScaleCustomDecimals = "Ondalık hane";
    /// <summary>
    /// The two value units change how the same digits read: "01250" means 1.250 kg as grams or
    /// 12,50 TL as kuruş.
    /// </summary>
    public const string ScaleCustomWeight = "Ağırlık (gram)";
    public const string ScaleCustomPrice = "Tutar (kuruş)";
    public const string ScaleCustomPriceCheck = "Tutardan önce fiyat kontrol hanesi var";
    public const string ScaleCustomInvalid = "Özel biçimde hane sayıları rakam olmalı.";
    public const string ScaleMaxWeight = "En yüksek ağırlık (kg)";
    /// <summary>
    /// The example 50 in the message is in kilograms, matching the ScaleMaxWeight caption.
    /// </summary>
    public const string ScaleMaxWeightInvalid = "En yüksek ağırlık geçersiz (ör. 50).";
    public const string ScaleDefaults = "Varsayılana dön";
    /// <summary>
    /// The message says the defaults map 20–26 to weight and 27–28 to amount. It also reminds the
    /// user that loading them does not store them until Save is pressed.
    /// </summary>
    public const string ScaleDefaultsLoaded =
        "GS1 varsayılanı yüklendi: 20–26 ağırlık, 27–28 tutar. Kaydetmeyi unutmayın.";
    /// <summary>
    /// This message says the tills receive the new scale setting together with the menu, not
    /// immediately.
    /// </summary>
    public const string ScaleSaved = "Terazi ayarı kaydedildi; kasalar menüyle birlikte yeni ayarı alır.";

    // Yönetici terazi biçimi bilmez; etiketi okutur, uygun biçimi program bulur
    public const string ScaleLearnTitle = "Barkod öğren";
    /// <summary>
    /// This opens the learn flow. The user supplies a real label and the weight or amount printed
    /// on it, and the matching format is searched for from that pair.
    /// </summary>
    public const string ScaleLearnHint =
        "Terazinizden bir etiket alın. Barkodu okutun ya da yazın; etikette yazan ağırlığı ya da tutarı girin. Lokmo uygun biçimi bulur.";
    public const string ScaleLearnCode = "Örnek etiket barkodu";
    public const string ScaleLearnWeight = "Etiketteki ağırlık (kg)";
    public const string ScaleLearnPrice = "Etiketteki tutar (TL)";
    public const string ScaleLearnFind = "Biçimi bul";
    public const string ScaleLearnApply = "Bu öneki bu biçime bağla";
    /// <summary>
    /// ScaleLearnNeedCode, ScaleLearnNeedValue and ScaleLearnCheckDigit are the input errors of the
    /// learn flow: code length, missing value and check digit.
    /// </summary>
    public const string ScaleLearnNeedCode = "13 haneli etiket barkodunu girin.";
    public const string ScaleLearnNeedValue = "Etiketteki ağırlığı ya da tutarı girin.";
    /// <summary>
    /// In EAN-13, the first 12 digits are weighted 1,3,1,3…, and the check digit is (10 − sum mod
    /// 10) mod 10. For 400638133393 the weighted sum is 99, so the check digit is 1, giving
    /// 4006381333931.
    /// </summary>
    public const string ScaleLearnCheckDigit =
        "Barkod geçersiz (EAN-13 kontrol hanesi tutmuyor). Etiketi yeniden okutun.";
    public const string ScaleLearnNone =
        "Hazır biçimlerin hiçbiri bu etiketi verilen değerle okumadı. \"Mağazaya özel biçim\" ile önek, ürün kodu ve değer hanelerini girin ya da terazi bayisine terazi ayar kartını gösterin.";
    /// <summary>
    /// This has four slots: {0} is the format found, {1} the prefix, {2} the code read from the
    /// label and {3} the value to type into the product card. The arrow is literal text.
    /// </summary>
    public const string ScaleLearnFoundFormat =
        "Uygun biçim: {0}. Önek {1}; etiketteki ürün kodu {2} → ürün kartına \"{3}\" yazın.";
    public const string ScaleLearnAlsoFormat = "Bu etiketi şunlar da okuyor: {0}.";
    /// <summary>
    /// The message names the prefix first and then the format in quotes. Like ScaleDefaultsLoaded,
    /// it says the change is not saved yet.
    /// </summary>
    public const string ScaleLearnApplied =
        "{0} öneki \"{1}\" biçimine bağlandı. Kaydetmeyi unutmayın.";

    public const string Options = "Seçenekler";
    /// <summary>
    /// The ellipsis is the single character "…", not three dots. It ends a list of example option
    /// kinds.
    /// </summary>
    public const string OptionsHint =
        "Porsiyon, ekstra malzeme, çıkarılacaklar, sos… İşaretlediğiniz seçenekler satışta garsona sorulur.";
    public const string AddOption = "Seçenek ekle";
    public const string AddOptionHint = "Hazır şablon seçin; grup oluşturulur ve bu ürüne bağlanır. Ayrıntılar Yönetim → Seçenek grupları'nda.";
    /// <summary>
    /// This says the group is created and linked right away but still needs the product to be
    /// saved.
    /// </summary>
    public const string OptionAdded = "\"{0}\" seçeneği oluşturuldu ve bu ürüne bağlandı. Kaydetmeyi unutmayın.";

    // ── Sil onayı ────────────────────────────────────────────────────────
    public const string DeleteProductTitle = "Ürünü sil";
    /// <summary>
    /// Per the wording, a product sold before is taken off sale instead of deleted, so reports keep
    /// their rows. DeletedOne and DeletedButSold are the two outcome messages.
    /// </summary>
    public const string DeleteProductText =
        "\"{0}\" silinsin mi? Daha önce satıldıysa raporlar bozulmasın diye silinmez, yalnız satıştan kaldırılır.";
    public const string DeleteCategoryTitle = "Kategoriyi sil";
    /// <summary>
    /// {0} is the category name and {1} the product count inside it. The same keep-if-sold rule is
    /// stated here for a whole category.
    /// </summary>
    public const string DeleteCategoryText =
        "\"{0}\" kategorisi ve içindeki {1} ürün silinsin mi? Daha önce satılmış ürünler silinmez, satıştan kaldırılır.";
    public const string DeletedOne = "\"{0}\" silindi.";
    public const string DeletedButSold = "\"{0}\" daha önce satıldığı için silinmedi; satıştan kaldırıldı.";
    public const string DeletedCategory = "\"{0}\" silindi ({1} kayıt).";
    /// <summary>
    /// {0} counts deleted records and {1} counts records only taken off sale because past sales
    /// reference them.
    /// </summary>
    public const string DeletedCategoryPartly = "{0} kayıt silindi; {1} kayıt geçmiş satışlarda olduğu için satıştan kaldırıldı.";

    // ── Hazır menü ───────────────────────────────────────────────────────
    public const string TemplatesTitle = "Hazır menü seçin";
    public const string TemplatesText =
        "İşletmenize en yakın menüyü seçin. İstemediğiniz ürünlerin işaretini kaldırın, fiyatları düzeltin.";
    /// <summary>
    /// The middle dot "·" is a literal separator: string.Format(TemplateCount, 4, 25) gives "4
    /// kategori · 25 ürün".
    /// </summary>
    public const string TemplateCount = "{0} kategori · {1} ürün";
    /// <summary>
    /// The note states that a product whose name already exists in the menu is skipped instead of
    /// duplicated. TemplateAppliedSkipped reports how many were skipped.
    /// </summary>
    public const string TemplatePricesNote =
        "Fiyatlar örnektir; şimdi ya da sonra değiştirebilirsiniz. Menünüzde aynı adlı ürün varsa atlanır.";
    public const string TemplateApply = "Menüyü oluştur ({0} ürün)";
    public const string TemplateNoneSelected = "En az bir ürün seçin.";
    public const string TemplateApplied = "Menü hazır: {0} kategori, {1} ürün eklendi.";
    /// <summary>
    /// The leading space makes this suffix fit after TemplateApplied. For example, "Menü hazır: 3
    /// kategori, 20 ürün eklendi." followed by " 2 ürün zaten vardı, atlandı."
    /// </summary>
    public const string TemplateAppliedSkipped = " {0} ürün zaten vardı, atlandı.";
    public const string SelectAll = "Tümü";

    // ── Excel'den yapıştır ───────────────────────────────────────────────
    public const string PasteTitle = "Excel'den ya da listeden ekle";
    public const string PasteStep1 =
        "1. Excel'de ürün adı ve fiyat sütunlarını (isteğe bağlı kategori) seçip kopyalayın (Ctrl+C).";
    /// <summary>
    /// The quoted example shows the expected line shape: one product per line, with the name first
    /// and the price at the end.
    /// </summary>
    public const string PasteStep2 =
        "2. Aşağıdaki kutuya yapıştırın (Ctrl+V) ya da elle yazın: her satıra bir ürün, örnek \"Latte 130\".";
    public const string PasteFromClipboard = "Panodan yapıştır";
    public const string PickFile = "Dosya seç (Excel/CSV)";
    public const string PasteFallbackCategory = "Kategori sütunu yoksa bu kategoriye ekle";
    public const string PastePreview = "Önizle";
    public const string PasteImport = "İçe aktar";
    public const string PasteLocalSummary = "{0} satır okundu · {1} hatalı";
    public const string PasteEmpty = "Önce ürün listesini yapıştırın.";
    public const string PasteAllInvalid = "Okunabilen ürün yok. Her satırda ad ve fiyat olmalı, örnek: Latte 130.";
    public const string PasteNoName = "Ürün adı boş.";
    /// <summary>
    /// The message states a maximum of 100 characters for a product name.
    /// </summary>
    public const string PasteNameTooLong = "Ürün adı en çok 100 karakter olabilir.";
    public const string PasteNoPrice = "Fiyat yok. Satırın sonuna fiyatı yazın.";
    /// <summary>
    /// The slot echoes the raw price text the user wrote, so the user can see which part failed to
    /// read.
    /// </summary>
    public const string PasteBadPrice = "Fiyat okunamadı (\"{0}\"). Rakamla yazın, örnek: 85,50.";
    /// <summary>
    /// This message asks for a new preview after the list text changes, so the import matches what
    /// was last previewed.
    /// </summary>
    public const string PasteStale = "Liste değişti. Önizle'ye basın.";
    /// <summary>
    /// The four counts are added, updated, unchanged and faulty. The four row labels RowAdd,
    /// RowUpdate, RowSame and RowError below name the same groups.
    /// </summary>
    public const string PasteSummary = "{0} ürün eklenecek · {1} ürünün fiyatı güncellenecek · {2} aynı · {3} hatalı";
    public const string PasteDone = "İçe aktarıldı: {0} ürün eklendi, {1} ürün güncellendi.";
    public const string PasteXlsxHint =
        "Excel dosyasında ilk satır başlık olmalı: Ürün adı, Fiyat, Kategori. Başlık yoksa hücreleri kopyalayıp yapıştırın.";
    /// <summary>
    /// This is one filter pair with three patterns separated by ';', so the dialog shows .xlsx,
    /// .csv and .txt files under a single entry.
    /// </summary>
    public const string PasteFileFilter = "Excel veya CSV (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt";
    /// <summary>
    /// The message states the file size limit of 512 KB.
    /// </summary>
    public const string PasteFileTooLarge = "Dosya çok büyük (en çok 512 KB). Daha az satırla deneyin.";

    public const string RowAdd = "Eklenecek";
    public const string RowUpdate = "Güncellenecek";
    public const string RowSame = "Aynı";
    public const string RowError = "Hatalı";

    /// <summary>
    /// This is the default category name offered for pasted rows that carry no category.
    /// </summary>
    public const string GeneralCategory = "Genel";

    // ── Toplu fiyat değiştir ─────────────────────────────────────────────
    public const string PriceTitle = "Toplu fiyat değiştir";
    public const string PriceScope = "Hangi ürünler?";
    public const string PriceScopeCategory = "Bu kategori: {0}";
    public const string PriceScopeAll = "Tüm menü";
    public const string PriceDirection = "Ne kadar?";
    public const string PriceIncrease = "Artır";
    public const string PriceDecrease = "Azalt";
    public const string PricePercent = "Yüzde (%)";
    public const string PriceRounding = "Yuvarlama";
    public const string RoundNone = "Yok";
    public const string PricePreviewHeader = "Önizleme";
    public const string PriceColOld = "Şimdiki";
    public const string PriceColNew = "Yeni";
    public const string PriceSummary = "{0} ürünün fiyatı değişecek.";
    public const string PriceApply = "Fiyatları güncelle";
    /// <summary>
    /// This states the accepted percentage range, 1 to 300 inclusive.
    /// </summary>
    public const string PricePercentInvalid = "Yüzdeyi 1 ile 300 arasında bir rakamla yazın (ör. 10).";
    /// <summary>
    /// The parenthetical explains why a list can be empty: items priced 0 are left as they are.
    /// </summary>
    public const string PriceNothing = "Değişecek fiyat yok (fiyatı 0 olan ürünler değişmez).";
    /// <summary>
    /// {2} takes PriceConfirmUp or PriceConfirmDown as the sentence's verb.
    /// string.Format(PriceConfirm, 12, 10, PriceConfirmUp) gives "12 ürünün fiyatı %10 artacak.
    /// Onaylıyor musunuz?"
    /// </summary>
    public const string PriceConfirm = "{0} ürünün fiyatı %{1} {2}. Onaylıyor musunuz?";
    public const string PriceConfirmUp = "artacak";
    public const string PriceConfirmDown = "azalacak";
    public const string PriceDone = "{0} ürünün fiyatı güncellendi.";

    // ── Masa planı: boş ekran ────────────────────────────────────────────
    public const string FloorEmptyTitle = "Masa planınız henüz boş";
    public const string FloorEmptyText =
        "Hazır bir plan seçin; tek tıkla salon ve masalar açılır. Sonra masa ekleyip adlarını değiştirebilirsiniz.";
    public const string FloorCustom = "Kendim oluşturacağım";
    public const string FloorCustomText = "Salon adını ve masa sayısını yazın, masalar numaralı açılsın.";
    /// <summary>
    /// This has the same text as AreaTableCount but is a separate constant used for floor-plan
    /// templates.
    /// </summary>
    public const string FloorTemplateTables = "{0} masa";
    public const string FloorTemplateApplied = "Masa planı hazır: {0} salon, {1} masa.";

    // ── Salonlar ─────────────────────────────────────────────────────────
    public const string Areas = "Salonlar";
    public const string AddArea = "Salon ekle";
    public const string AreaTableCount = "{0} masa";
    public const string NewAreaTitle = "Yeni salon";
    public const string NewAreaText =
        "Salonun adını ve kaç masa olduğunu yazın. Masalar numaralı açılır; adlarını sonra değiştirebilirsiniz.";
    public const string AreaName = "Salon adı";
    public const string AreaNameRequired = "Salon adını yazın (ör. Salon, Bahçe).";
    public const string AreaNameExists = "\"{0}\" adında bir salon zaten var.";
    public const string TableCount = "Masa sayısı";
    /// <summary>
    /// This states the accepted table count range, 1 to 200.
    /// </summary>
    public const string TableCountInvalid = "Masa sayısını 1 ile 200 arasında yazın.";
    public const string TablePrefix = "Masa adı";
    public const string TableStart = "İlk numara";
    public const string TableCapacity = "Kişi";
    /// <summary>
    /// This shows the table names that will be created. The names come from the prefix, the first
    /// number and the count entered above.
    /// </summary>
    public const string TableNamesPreview = "Açılacak masalar: {0}";
    public const string CreateArea = "Salonu oluştur";
    public const string AreaCreated = "\"{0}\" açıldı: {1} masa.";
    public const string AddTables = "Masa ekle";
    public const string AddTablesInline = "masa ekle";
    public const string TablesAdded = "{0} masa eklendi.";
    public const string CopyArea = "Salonu çoğalt";
    public const string CopyAreaTitle = "Yeni salonun adı";
    /// <summary>
    /// The parenthetical notes that the copied hall keeps each table's seat count.
    /// </summary>
    public const string AreaCopied = "\"{0}\" açıldı ({1} masa, aynı kişi sayılarıyla).";
    public const string DeleteArea = "Salonu sil";
    public const string DeleteAreaTitle = "Salonu sil";
    /// <summary>
    /// {0} is the hall name and {1} its table count. The text states that past checks are not
    /// affected.
    /// </summary>
    public const string DeleteAreaText = "\"{0}\" ve içindeki {1} masa kaldırılsın mı? Geçmiş adisyonlar etkilenmez.";
    public const string AreaDeleted = "\"{0}\" kaldırıldı.";
    public const string RenameAreaTitle = "Salonun yeni adı";

    // ── Masalar ──────────────────────────────────────────────────────────
    public const string TablesHeader = "Masalar";
    /// <summary>
    /// Renaming is committed by pressing Enter. Tables keep a fixed order, so there is no drag and
    /// drop.
    /// </summary>
    public const string TablesHint =
        "Masa adını değiştirmek için üzerine yazıp Enter'a basın. Sürükle-bırak gerekmez; masalar sırayla dizilir.";
    public const string TableNameRequired = "Masa adı boş olamaz.";
    public const string TableRenamed = "Masa adı \"{0}\" oldu.";
    public const string DeleteTableTitle = "Masayı sil";
    public const string DeleteTableText = "\"{0}\" kaldırılsın mı? Geçmiş adisyonlar etkilenmez.";
    public const string TableDeleted = "\"{0}\" kaldırıldı.";

    // ── QR kartı basılmış masa ───────────────────────────────────────────
    public const string QrPrintedTitle = "Bu masanın QR kartı var";
    /// <summary>
    /// The \n\n produces a blank line between the warning and the explanation of deactivation in
    /// the dialog.
    /// </summary>
    public const string QrPrintedText =
        "Bu masanın QR kartı geçersiz olur. Silmek yerine pasifleştirin.\n\nPasif masa salonda görünmez; masadaki QR kartı çalışmaya devam eder ve istediğinizde yeniden etkinleştirirsiniz.";
    public const string Deactivate = "Pasifleştir";
    /// <summary>
    /// Deactivate and DeleteAnyway are the two choices offered for a table with a printed QR card.
    /// DeleteAnywayText is a second confirmation for permanent removal.
    /// </summary>
    public const string DeleteAnyway = "Yine de kalıcı sil";
    public const string DeleteAnywayTitle = "Kalıcı silme";
    public const string DeleteAnywayText =
        "\"{0}\" kalıcı olarak silinecek ve masadaki QR kartı artık çalışmayacak. Emin misiniz?";
    public const string TableDeactivated = "\"{0}\" pasifleştirildi; QR kartı geçerli.";
    /// <summary>
    /// {0} is the hall name and {1} the table count. This is the hall-level counterpart of the
    /// single-table QR warning and suggests deactivating tables one by one.
    /// </summary>
    public const string AreaQrPrintedText =
        "Bu salondaki masaların QR kartları geçersiz olur. Yine de \"{0}\" ve {1} masası kalıcı olarak silinsin mi?\n\nQR kartlarını korumak için masaları tek tek pasifleştirebilirsiniz.";
    public const string PassiveTables = "Pasif masalar";
    public const string PassiveTablesHint =
        "Salonda görünmez; QR kartları geçerlidir. Yeniden kullanmak için Etkinleştir düğmesine dokunun.";
    public const string PassiveTablesEmpty = "Pasif masa yok.";
    public const string Activate = "Etkinleştir";
    public const string TableActivated = "\"{0}\" yeniden etkin.";
    public const string AreaEmpty = "Bu salonda masa yok. Yukarıdan masa ekleyin.";
    /// <summary>
    /// This is a short lowercase unit for seat counts, separate from the TableCapacity column
    /// caption.
    /// </summary>
    public const string CapacityShort = "kişi";

    // ── Kasa ekranında kurulum çağrısı ───────────────────────────────────
    public const string FloorSetupTitle = "Masa planı henüz kurulmadı";
    public const string FloorSetupText =
        "Salonlarınızı ve masalarınızı bir dakikada kurun. Masasız satış için Hızlı satış ya da Al-Götür'ü kullanabilirsiniz.";
    public const string FloorSetupButton = "Masa planını kur";
    /// <summary>
    /// The arrow is literal text showing the menu path.
    /// </summary>
    public const string FloorSetupNoPermission = "Masa planını yönetici kurar: Yönetim → Salon ve masalar.";
    public const string MenuSetupText = "Menünüz de boş.";
    public const string MenuSetupButton = "Menüyü kur";

    // ── Seçenek grupları ─────────────────────────────────────────────────
    public const string OptEmptyTitle = "Henüz seçenek grubu yok";
    public const string OptEmptyText =
        "Seçenekler, satışta garsona sorulan ek bilgilerdir: porsiyon, pişirme, ekstra malzeme, çıkarılacaklar… Bir şablon seçin.";
    public const string OptNewGroup = "Yeni seçenek grubu";
    public const string OptFromTemplate = "Hazır şablonla başla";
    public const string OptGroupName = "Grup adı (garsonun göreceği başlık)";
    public const string OptRequiredQuestion = "Garson seçmek zorunda mı?";
    public const string OptOptional = "İsteğe bağlı";
    public const string OptRequired = "Zorunlu";
    public const string OptCountQuestion = "Kaç tane seçilebilir?";
    public const string OptSingle = "Yalnız 1";
    public const string OptMulti = "Birden çok";
    public const string OptUpTo = "En çok";
    public const string OptItems = "Seçenekler";
    public const string OptItemName = "Seçenek";
    public const string OptItemKind = "Tür";
    public const string OptItemPrice = "Fiyat farkı (₺)";
    public const string OptItemActive = "Açık";
    public const string OptAddItem = "Seçenek ekle";
    /// <summary>
    /// This describes the three option kinds: an extra adds to the price, a removal prints a
    /// "without" note with no price, and a choice picks one among several.
    /// </summary>
    public const string OptKindHint =
        "Ekstra: fiyata eklenir · Çıkar: \"…suz\" yazılır, fiyat yok · Seçim: biri seçilir (boy, pişirme).";
    public const string OptProducts = "Bu grubu kullanan ürünler";
    public const string OptProductsCount = "{0} ürün";
    public const string OptProductsNone = "Henüz hiçbir ürüne bağlı değil.";
    public const string OptPickProducts = "Ürünleri seç";
    public const string OptProductsSearch = "Ürün ara";
    public const string OptProductsApply = "Bağlantıları kaydet";
    public const string OptProductsSaved = "\"{0}\" {1} ürüne bağlandı.";
    /// <summary>
    /// Products can only be linked after the group is saved.
    /// </summary>
    public const string OptSaveFirst = "Önce grubu kaydedin, sonra ürünleri seçin.";
    public const string OptPreview = "Garson bunu böyle görecek";
    public const string OptPreviewRequired = "zorunlu";
    public const string OptPreviewOptional = "isteğe bağlı";
    public const string OptPreviewPickOne = "1 seçin";
    /// <summary>
    /// PickUpTo and PickAtLeast each take one number. PickOne and PickAny have no slot, and
    /// string.Format ignores any extra arguments passed to them.
    /// </summary>
    public const string OptPreviewPickUpTo = "en çok {0} seçin";
    public const string OptPreviewPickAny = "istediğiniz kadar seçin";
    public const string OptPreviewPickAtLeast = "en az {0} seçin";
    /// <summary>
    /// The caption says "close" rather than "delete". OptDeleteText states that past checks stay
    /// unaffected.
    /// </summary>
    public const string OptDelete = "Grubu kapat";
    public const string OptDeleteText =
        "\"{0}\" kapatılsın mı? Satışta artık sorulmaz; geçmiş adisyonlar etkilenmez.";
    public const string OptDeleted = "\"{0}\" kapatıldı.";
    public const string OptCustomRange = "Özel sınır (gelişmiş)";
    public const string OptMin = "En az";
    /// <summary>
    /// By this caption, a maximum of 0 means no upper limit.
    /// </summary>
    public const string OptMax = "En çok (0 = sınırsız)";
}
