/*
 * Holds the Turkish wording of the stock setup flow as constants: the start screen, the product
 * choice step, the optional opening-count step, the done screen and the one-product "ask" prompts.
 * Texts with {0} or {1} placeholders are filled by callers with string.Format, while Progress
 * formats its own. ChoiceName turns a StockSetupChoice into one of the three labels, and any other
 * value yields Unset. Reason turns a failure code into a message; any code that matches none of
 * the Localize constants, including null, falls to OperationFailedException. PossessiveSuffix
 * picks one of two suffixes from the digits of a number.
 */
namespace Galvotec.Pos.Desktop.Domain;

using System;
using Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Stok kurulumu sihirbazının bütün metinleri. Motor tarafında tam olarak üç seçenek var
/// (<see cref="StockSetupChoice"/>): hazır satılan ürün, tarifi olan ürün ve stoğu sayılmayan ürün.
///
/// Sınır: bu sınıf yalnız metin tutar, bir kayıt yazmaz ve bir hesap yapmaz.
/// </summary>
public static partial class StockSetupTexts
{
    /// <summary>Menü düğmesi ve pencere başlığı aynı ad.</summary>
    public const string Title = "Stok kurulumu";

    public const string Button = "Stok kurulumu";

    /// <summary>Kurulum akışı için: ne öğreneceği, en başta söylenir.</summary>
    public const string StartTitle = "Stok takibine menünüzden başlayın";

    /// <summary>
    /// The three questions follow the same order as the Resale, Recipe and Untracked labels below.
    /// </summary>
    public const string StartText =
        "Menünüzdeki her ürün için tek bir soruyu yanıtlarsınız: hazır mı satılıyor, " +
        "mutfakta mı hazırlanıyor, yoksa stoğu sayılmayacak mı? Stok kayıtlarını ve bağlantıları program kendisi kurar.";

    public const string StartButton = "Stok kurulumuna başla";

    public const string StartNoMenu =
        "Önce menünüzü girin (Yönetim → Menü). Stok kurulumu menüdeki ürünlerden başlar.";

    public const string Step1 = "1. adım: Ürünleriniz nasıl satılıyor?";

    /// <summary>İkinci adım. Bu adım atlanabilir.</summary>
    public const string Step2 = "2. adım: Şu an elinizde kaç var?";

    public const string DoneShort = "Bitti";

    public const string DoneTitle = "Stok kurulumu tamamlandı";

    /// <summary>Kaç satır oluştuğu ayrı blokta yazar (<see cref="OpeningSavedFormat"/>).</summary>
    public const string DoneText =
        "Bundan sonra mutfağa gönderilen her ürün stoktan kendiliğinden düşer. " +
        "Mal aldığınızda Stok → Belgeler bölümünden alımı girin. " +
        "Kalan ürünler ya da yeni ürünler için sağ üstteki \"Stok kurulumu\" düğmesiyle " +
        "istediğiniz zaman kuruluma dönebilirsiniz.";

    public const string ProductsHint =
        "Her ürün için bir seçenek seçin. Programın önerisi işaretli gelir: " +
        "doğruysa dokunmayın, yanlışsa değiştirin. Yarıda bırakıp sonra sürdürebilirsiniz.";

    /// <summary>Seçeneğin ekranda görünen adı (Resale=1, Recipe=2, Untracked=3).</summary>
    public static string ChoiceName(StockSetupChoice c) => c switch
    {
        StockSetupChoice.Resale => Resale,
        StockSetupChoice.Recipe => Recipe,
        StockSetupChoice.Untracked => Untracked,
        _ => Unset,
    };

    /// <summary>
    /// ChoiceName returns this label for StockSetupChoice.Resale, and ResaleSub is the smaller line
    /// that explains it; Recipe and Untracked follow the same pattern.
    /// </summary>
    public const string Resale = "Hazır satılır";
    public const string ResaleSub = "Alıp satıyorum: su, kola, paketli ürün";

    public const string Recipe = "Reçeteyle yapılır";
    public const string RecipeSub = "Mutfakta hazırlıyorum";

    public const string Untracked = "Stok takibi yok";
    public const string UntrackedSub = "Bu ürünün stoğunu saymıyorum";

    public const string BulkLabel = "Bu kategorideki hepsi:";

    /// <summary>
    /// Bulk labels exist only for Recipe and Untracked, so there is no bulk text for Resale.
    /// </summary>
    public const string BulkRecipe = "Reçeteyle";
    public const string BulkUntracked = "Takip yok";

    public const string SearchLabel = "Ürün ara";

    public const string CategoryCountFormat = "{0} ürün";

    public const string NoProducts = "Aramanıza uyan ürün yok.";

    /// <summary>
    /// Progress fills {0} with the total and {1} with the done count, and it also passes the done
    /// count's suffix as a third argument.
    /// </summary>
    public const string ProgressFormat = "{0} üründen {1} tamam";

             /// <summary>
             /// {0} is the number of choices that are not yet saved.
             /// </summary>
             public const string PendingFormat = "{0} seçim kaydedilmeyi bekliyor.";

    public const string SaveContinue = "Kaydet ve devam";

    public const string Save = "Kaydet";

    public const string Back = "Geri";

    public const string Close = "Kapat";

    public const string PackLabel = "Koli ile mi alıyorsunuz? Koli içi adet";

    public const string PackHelp = "Örnek: 24. Koli ile almıyorsanız boş bırakın.";

    public const string PriceLabel = "Alış fiyatı (1 adet, ₺, KDV hariç)";

    public const string PriceHelp = "Faturadaki KDV'siz adet fiyatı. Bilmiyorsanız boş bırakın.";

    public const string ResaleInfo =
        "Bu ürün için stokta aynı adla bir kayıt açılır. Her satışta stoktan 1 adet düşer.";

    public const string RecipeTitle = "1 adet (1 porsiyon) için kullanılan malzemeler";

    public const string ColIngredient = "Malzeme";
    public const string ColQuantity = "Miktar";
    public const string ColUnit = "Birim";

    public const string IngredientHelp =
        "Malzeme adını yazın ya da listeden seçin. Stokta yoksa kaydederken kendiliğinden oluşur.";

    public const string NewIngredient = "Yeni malzeme: kaydedince stokta oluşur.";

    public const string AddIngredient = "Malzeme ekle";

    public const string RemoveIngredient = "Bu malzemeyi çıkar";

    public const string UseSuggestion = "Öneriyi kullan";

    public const string SuggestionNoteFormat =
        "Hazır öneri: {0}. Miktarlar tahminidir; kendi tarifinize göre düzeltin.";

    public const string NeedsLinesShort = "Malzeme bekliyor: sağdaki oka dokunup malzemeleri yazın.";

    public const string SummaryPackFormat = "Koli içi {0} adet";
    public const string SummaryPriceFormat = "alış {0} ₺";

    public const string Details = "Ayrıntıyı aç / kapat";

    public const string NeedsLines =
        "Malzeme bekliyor. En az bir malzeme ekleyin; eklemezseniz bu ürün kaydedilmez.";

    public const string SuggestedFormat = "Öneri: {0}";

    public const string NotSaved = "Henüz kaydedilmedi";

    /// <summary>
    /// {0} is the stock name in quotes. SavedResale below is the same message with no placeholder.
    /// </summary>
    public const string SavedResaleFormat = "Tamam. Stokta \"{0}\" olarak izleniyor; her satışta 1 adet düşer.";

    public const string SavedResale = "Tamam. Stokta izleniyor; her satışta 1 adet düşer.";

    public const string SavedRecipe = "Tamam. Reçetesi var. Değiştirmek için Stok → Reçeteler bölümünü açın.";

    public const string SavedUntracked = "Tamam. Bu ürünün stoğu sayılmıyor.";

    public const string NothingToSave = "Kaydedilecek yeni bir seçim yok.";

    public const string SavedSummaryFormat = "{0} ürün kaydedildi.";

    /// <summary>
    /// The leading space lets it be appended directly after SavedSummaryFormat's sentence without a
    /// separator.
    /// </summary>
    public const string CreatedFormat = " Stokta {0} yeni kayıt oluştu.";

    /// <summary>
    /// Like CreatedFormat, it starts with a space so it can be appended; {0} is a count and {1} is
    /// a reason text.
    /// </summary>
    public const string SkippedFormat = " {0} ürün kaydedilemedi: {1}";

    /// <summary>
    /// Each validation text below opens with {0} and a colon, and then states the rule that was
    /// broken, such as the 2 to 10,000 pack range.
    /// </summary>
    public const string PackInvalidFormat = "{0}: koli içi adet 2 ile 10.000 arasında bir tam sayı olmalıdır.";

    public const string PriceInvalidFormat = "{0}: alış fiyatı sıfır ya da daha büyük bir sayı olmalıdır.";

    public const string LineInvalidFormat = "{0}: her malzemenin adı ve sıfırdan büyük bir miktarı olmalıdır.";

    public const string DuplicateIngredientFormat =
        "{0}: \"{1}\" iki kez yazılmış. Tek satırda toplayın.";

    /// <summary>
    /// The limit of 30 appears here only as text. A changed limit must be changed here by hand.
    /// </summary>
    public const string TooManyLinesFormat = "{0}: en çok 30 malzeme girilebilir.";

    public const string OpeningHint =
        "Bildiğiniz miktarları yazın, bilmediklerinizi boş bırakın. Bu adımı atlayabilirsiniz; " +
        "sonradan Stok → Sayım bölümünden de girilir.";

    public const string OpeningColItem = "Malzeme / Ürün";

    public const string OpeningColQuantity = "Şu an elinizde kaç var?";

    public const string OpeningColCost = "Birim maliyeti (₺, KDV hariç)";

    public const string OpeningCostHelp =
        "Birim maliyeti: 1 adet, 1 kg ya da 1 litre için ödediğiniz KDV'siz tutar. Bilmiyorsanız boş bırakın.";

    public const string OpeningPackWord = "koli +";

    public const string OpeningWarehouse = "Hangi depoda?";

    public const string OpeningEmpty =
        "Sayılacak yeni malzeme ya da ürün yok. Elinizdeki miktarlar zaten girilmiş.";

    public const string OpeningSave = "Miktarları kaydet ve bitir";

    public const string OpeningSkip = "Bu adımı atla";

    public const string OpeningNote = "Stok kurulumu: açılış sayımı";

    /// <summary>
    /// It quotes the OpeningSkip button label word for word, so a change to that label must be made
    /// here too.
    /// </summary>
    public const string OpeningNothing =
        "Miktar yazılmış satır yok. Yazmadan geçmek için \"Bu adımı atla\" düğmesine basın.";

    public const string OpeningQtyInvalidFormat = "{0}: miktar sıfırdan büyük bir sayı olmalıdır.";

    public const string OpeningCostInvalidFormat = "{0}: birim maliyeti sıfır ya da daha büyük bir sayı olmalıdır.";

    /// <summary>
    /// {0} is the number of rows counted and {1} identifies the document. DoneText's summary points
    /// here for the row count.
    /// </summary>
    public const string OpeningSavedFormat = "Açılış sayımı kaydedildi: {0} satır (belge {1}).";

    public const string OpeningTotalFormat = "= {0}";

    /// <summary>
    /// Each Ask text quotes {0}. AskFailedFormat adds the reason as {1}.
    /// </summary>
    public const string AskTitleFormat = "\"{0}\" stokta nasıl izlensin?";

    public const string AskHint = "Şimdi seçerseniz sonradan stokla ayrıca bağlamanız gerekmez.";

    public const string AskLater = "Sonra karar vereceğim";

    public const string AskResaleDoneFormat = "\"{0}\" stokta izleniyor; her satışta 1 adet düşer.";

    /// <summary>
    /// This text and AskRecipeOpenFormat both name the same "Stoktan düşen malzemeler" section, so
    /// the two must stay in step with that section's label.
    /// </summary>
    public const string AskRecipeDoneFormat =
        "\"{0}\" için önerilen reçete kaydedildi. Miktarları ürün kartındaki " +
        "\"Stoktan düşen malzemeler\" bölümünden düzeltebilirsiniz.";

    public const string AskRecipeOpenFormat =
        "\"{0}\" için malzemeleri aşağıdaki \"Stoktan düşen malzemeler\" bölümüne yazın.";

    public const string AskUntrackedDoneFormat = "\"{0}\" için stok takibi yapılmayacak.";

    public const string AskFailedFormat = "\"{0}\" kaydedilemedi: {1}.";

    /// <summary>Bilinen neden kodları için gösterilen hazır metinler; bilinmeyen kodda genel metin döner.</summary>
    public static string Reason(string code) => code switch
    {
        Localize.ProductHasRecipe => RecipeOfChildrenException,
        Localize.HasOtherReferences => ItemHasOtherLinksException,
        Localize.AlreadyDone => AlreadyDoneException,
        Localize.HasHistory => ItemHasHistoryException,
        _ => OperationFailedException,
    };

    /// <summary>
    /// Money.Turkish is the format provider. For example, Progress(12, 5) puts 12 in {0} and 5 in
    /// {1}, and PossessiveSuffix(5) gives "'n" as the third argument.
    /// </summary>
    public static string Progress(int total, int done) => string.Format(
        Money.Turkish, ProgressFormat, total, done, PossessiveSuffix(done));

    /// <summary>Sayıdan sonra gelen eki, sayının son basamaklarına göre seçer.</summary>
    /// <param name="n">Sayı (0 veya negatif olabilir; mutlak değer kullanılır).</param>
    public static string PossessiveSuffix(int n)
    {
        // The sign is dropped first, so -3 and 3 give the same suffix. int.MinValue has no
        // positive int, so Math.Abs throws OverflowException for it.
        n = Math.Abs(n);
        // This early return is needed because zero would otherwise go through the last-digit-0
        // branch with all digits zero and end at "'ü".
        if (n == 0) return "'n";
        // For last digits 1 to 9 that digit alone decides. 1, 5 and 8 give "'n"; 2, 3, 4, 6 and 7
        // give "'ü", and 9 gets "'ü" through the default arm. For example, 23 gives 3, which gives
        // "'ü".
        int rakam = n % 10;
        // When the last digit is 0, the tens digit decides: 40 gives "'n", 30 gives "'ü" and 90
        // gives "'n" through the default arm. Round hundreds such as 300 give "'ü". After that the
        // thousands group decides, so 1000 gives "'n", while 1,000,000 gives "'ü" because
        // n/1000%1000 is 0.
        return rakam switch
        {
            1 => "'n",
            2 => "'ü",
            3 => "'ü",
            4 => "'ü",
            5 => "'n",
            6 => "'ü",
            7 => "'ü",
            8 => "'n",
            0 => (n / 10 % 10) switch
            {
                1 => "'ü",
                2 => "'ü",
                3 => "'ü",
                4 => "'n",
                5 => "'ü",
                6 => "'n",
                7 => "'n",
                8 => "'n",
                0 => n / 100 % 10 != 0
                    ? "'ü"
                    : n / 1000 % 1000 != 0 ? "'n" : "'ü",
                _ => "'n",
            },
            _ => "'ü",
        };
    }
}
