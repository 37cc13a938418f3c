/*
 * Holds the Turkish wording of the day-close flow as compile-time string constants. It covers the
 * four wizard steps (check, cash count, fiscal report, summary) and their buttons, the issue list
 * and the cash-count breakdown. It also covers the plan shown before running, failure and retry
 * messages, the summary, register handover, bank end-of-day prompts, drawer cash carried into the
 * next day and the live status band. Members ending in Format are composite format strings with
 * numbered placeholders; the rest are shown as is. Because every member is const, its value is
 * copied into each compiled caller, so callers in other assemblies must be rebuilt to see a
 * change.
 */
namespace Galvotec.Pos.Desktop.Domain;

public static class DayCloseTexts
{
    /// <summary>
    /// Button and Title differ only in the capital letter of the second word, and Run and
    /// ApprovalAction repeat Title's text. Keeping them as separate constants lets each place be
    /// reworded without touching the others.
    /// </summary>
    public const string Button = "Günü Kapat";
    public const string Advanced = "Gelişmiş";
    public const string AdvancedHint = "Kör sayım, X raporu ve eski gün sonu penceresi";
    public const string Title = "Günü kapat";
    public const string DoneTitle = "Gün kapandı";

    public const string StepCheck = "Kontrol";
    public const string StepCount = "Kasa sayımı";
    public const string StepFiscal = "Yazarkasa";
    public const string StepFiscalSub = "gün sonu raporu";
    public const string StepSummary = "Özet";

    public const string StepCheckOk = "sorun yok";
    /// <summary>
    /// {0} is the issue count, so 3 gives "3 sorun var"; Turkish keeps the noun singular after a
    /// number, so the text needs no plural form.
    /// </summary>
    public const string StepCheckIssuesFormat = "{0} sorun var";
    public const string StepCountDone = "sayıldı";
    public const string StepCountSkipped = "gerekmiyor";

    public const string Next = "Devam";
    public const string Back = "Geri";
    public const string Run = "Günü kapat";
    public const string Finish = "Bitti";
    public const string Recheck = "Yeniden kontrol et";

    public const string CheckIntro = "Günü kapatmadan önce bunları bitirin. Her birini buradan çözebilirsiniz.";
    public const string CheckAllOk = "Her şey hazır: açık adisyon, fişi bekleyen ödeme ve yarım kalmış iş yok.";
    public const string CheckWarningsOnly = "Engel yok; aşağıdakileri bilginize sunuyoruz.";
    /// <summary>
    /// {0} is the earlier unclosed day, printed with literal dots and a four-digit year. {1} is
    /// inserted directly after "kapatılmamış" with no separator, so whatever fills it must bring
    /// its own leading space or punctuation.
    /// </summary>
    public const string PreviousDayBannerFormat = "Önce {0:dd.MM.yyyy} günü kapatılacak: o gün kapatılmamış{1}. Bitince bugünü de kapatabilirsiniz.";
    public const string ReasonOpenOrdersFormat = "{0} açık adisyon";
    /// <summary>
    /// Same pattern as PreviousDayBannerFormat: {1} sits right before the final period with nothing
    /// in between, so its text must start with its own separator.
    /// </summary>
    public const string PendingDaysBannerFormat = "{0:dd.MM.yyyy} gününden beri kapanmamış günler de bu işlemle kapanır{1}.";
    /// <summary>
    /// {0} is the order label and {1} the day it was opened, shown as day and month only; the " · "
    /// layout matches the other Issue formats.
    /// </summary>
    public const string IssueOldOpenOrderFormat = "{0} · {1:dd.MM} gününden açık adisyon";
    /// <summary>
    /// Tells the user that the other register is closed with counted set equal to expected, which
    /// records a zero difference for it.
    /// </summary>
    public const string IssueOtherRegisterUncounted = "Sayılmadan kapanır (sayılan = beklenen). Saymak isterseniz önce o kasanın bilgisayarından günü kapatın.";
    public const string ActionCancelOrder = "İptal et";
    public const string CancelReasonTitle = "İptal nedeni";
    public const string CancelReasonForgotten = "Unutulmuş adisyon";
    public const string CancelReasonCustomerLeft = "Müşteri ödemeden ayrıldı";
    public const string CancelApprovalAction = "Eski günün açık adisyonunu iptal et";
    /// <summary>
    /// {0} is the number of days closed, and {1} and {2} are the first and last of them as
    /// day.month. For 3 days this reads "3 gün kapandı (dd.MM – dd.MM)." with the real days filled
    /// in. The mark between the two days is an en dash, not a hyphen.
    /// </summary>
    public const string DaysClosedFormat = "{0} gün kapandı ({1:dd.MM} – {2:dd.MM}).";
    public const string UncountedNote = "Diğer kasalar sayılmadan kapandı.";
    public const string EveningReminder = "Günü kapatmayı unutmayın.";
    public const string ClosingTimeTitle = "Gün sonu";
    public const string ClosingTimeLabel = "Kapanış saati (ör. 23:30)";
    public const string ClosingTimeHint = "Boş bırakılırsa hatırlatma son satıştan 1 saat sonra çıkar.";
    /// <summary>
    /// SS:dd is the Turkish abbreviation for hours:minutes and matches the 23:30 example in
    /// ClosingTimeLabel.
    /// </summary>
    public const string ClosingTimeInvalid = "Kapanış saatini SS:dd biçiminde girin (ör. 23:30).";
    public const string ReasonOpenRegistersFormat = "açık kasa: {0}";
    /// <summary>
    /// The dots are literal characters. dddd prints the full weekday name in whichever culture does
    /// the formatting, so it is only Turkish when a Turkish culture is used.
    /// </summary>
    public const string TargetDayFormat = "{0:dd.MM.yyyy dddd}";
    public const string IssueAwaitingReceiptFormat = "{0} · ödendi, fişi kesilmedi";
    public const string IssueAwaitingReceiptDetailFormat = "{0} alındı · yazarkasa fişi bekliyor";
    public const string IssueRecoveryFormat = "{0} · yazarkasa sonucu belirsiz";
    public const string IssueRecoveryDetail = "Kart çekildi mi, fiş çıktı mı bilinmiyor. Ödeme ekranında cihazı sorgulayıp çözün.";
    public const string IssueOpenOrderFormat = "{0} · açık adisyon";
    /// <summary>
    /// {0} is the guest count and {3} a time in 24-hour HH:mm followed by the literal suffix 'den
    /// ("since"); {1} and {2} fill the middle slots in order.
    /// </summary>
    public const string IssueOpenOrderDetailFormat = "{0} kişi · {1} · {2} · {3:HH:mm}'den beri";
    public const string IssuePartPaidFormat = "{0} · kısmen ödendi";
    /// <summary>
    /// {0} is the amount paid and {1} the amount still due. {2} and {3} follow the same order as
    /// the last two slots of IssueOpenOrderDetailFormat, so both rows keep one layout.
    /// </summary>
    public const string IssuePartPaidDetailFormat = "{0} ödendi · kalan {1} · {2} · {3:HH:mm}'den beri";
    public const string IssueOtherRegisterFormat = "{0} açık";
    public const string IssueOtherRegisterDetail = "Bu kasanın sayımı kendi bilgisayarından yapılır (Kasa → Gelişmiş → Kör sayım ve kapanış).";
    public const string IssueTopUpFormat = "{0} bakiye yüklemesinin sonucu belirsiz";
    /// <summary>
    /// The day-close block described here is only wording; this class does not enforce it.
    /// </summary>
    public const string IssueTopUpDetail = "Sonucu belirsiz kayıt varken gün kapatılamaz. Listeden yeniden deneyin ya da çözülmüş sayın.";
    public const string IssueFiscalTitle = "Yazarkasa hazır değil";
    /// <summary>
    /// The format adds its own period after {0}, so the inserted reason should not end with one.
    /// </summary>
    public const string IssueFiscalDetailFormat = "{0}. Gün sonu raporu alınamayabilir; kabloyu/ağı ve cihazı kontrol edin.";
    public const string IssuePreOrderTitle = "Ön siparişi adisyona aktarılmamış rezervasyon";
    public const string FiscalOkFormat = "Yazarkasa bağlı ({0})";
    public const string ActionIssueReceipt = "Fişi kes";
    public const string ActionGoPayment = "Ödemeye git";
    public const string ActionResolve = "Çöz";
    public const string ActionOpenTopUps = "Listeyi aç";
    public const string ActionRetry = "Yeniden dene";
    /// <summary>
    /// Joins the two arguments with " #", so "A" and 12 give "A #12".
    /// </summary>
    public const string OrderNoFormat = "{0} #{1}";

    public const string CountPrompt = "Çekmecedeki nakdi sayıp yazın";
    public const string CountUseCalculator = "Küpür küpür saymak için hesaplayıcıyı aç";
    public const string CountUseSingle = "Tek tutar olarak yaz";
    public const string Expected = "Beklenen nakit";
    public const string Counted = "Sayılan";
    public const string Difference = "Fark";
    /// <summary>
    /// The word after the amount carries the direction (eksik for short, fazla for over), not the
    /// number's sign; DifferenceNone covers a zero difference.
    /// </summary>
    public const string DifferenceShortFormat = "{0} (eksik)";
    public const string DifferenceOverFormat = "{0} (fazla)";
    public const string DifferenceNone = "Fark yok";
    /// <summary>
    /// Under blind counting the expected amount is hidden until the count is entered, and the
    /// difference appears only on the summary step.
    /// </summary>
    public const string BlindCountInfo = "Beklenen tutar sayımdan sonra gösterilir (kör sayım). Fark özet ekranında çıkar.";
    /// <summary>
    /// The breakdown labels read in order as opening cash, cash sales, money put in, money taken
    /// out and the amount that should be in the drawer. These texts hold no arithmetic themselves.
    /// </summary>
    public const string BreakdownOpening = "Kasa açılış parası";
    public const string BreakdownCashSales = "Nakit satış";
    public const string BreakdownCashSalesNote = "Raporlar'daki “Nakit” tutarı (yalnız satış)";
    public const string BreakdownIn = "Kasaya konan para";
    public const string BreakdownOut = "Kasadan çıkan para";
    public const string BreakdownExpected = "Kasada olması gereken";
    public const string CountHelp = "Çekmecedeki bütün nakdi sayın; sabah konan açılış parası da dahil.";
    public const string NoteLabel = "Fark açıklaması (isteğe bağlı)";
    public const string NonCashTitle = "Çekmecede sayılmayanlar (bilgi)";
    /// <summary>
    /// Asks for 0 when the drawer is empty, so a blank field is told apart from a counted zero.
    /// </summary>
    public const string CountRequired = "Çekmecedeki nakdi yazın (çekmece boşsa 0).";
    public const string CountNotNeeded = "Bu kasada bu gün için açık kasa yok; sayım gerekmiyor.";
    /// <summary>
    /// {0} is the counted amount and {1} the difference, both inserted as given.
    /// </summary>
    public const string CountAlreadyDoneFormat = "Kasa sayıldı: {0} · fark {1}";

    public const string FiscalIntro = "Tek düğmeyle hepsi sırayla yapılır. Bitene kadar yazarkasaya dokunmayın.";
    public const string PlanCash = "Kasa kapanır";
    /// <summary>
    /// {0} is the counted amount; PlanCashDoneLegal replaces this line once the cash close has
    /// already been done.
    /// </summary>
    public const string PlanCashLegalFormat = "kasa kapanışı · sayılan {0}";
    public const string PlanCashDoneLegal = "kasa kapanışı · yapıldı";
    public const string PlanPavo = "Pavo ile karşılaştırılır";
    public const string PlanPavoLegal = "otomatik mutabakat · yalnız uyuşmazlık varsa özette gösterilir";
    public const string PlanZ = "Yazarkasa gün sonu alınır";
    public const string PlanZLegal = "yazarkasa gün sonu raporu";
    public const string PlanNoZ = "Yazarkasa raporu gerekmiyor";
    public const string PlanNoZLegal = "bu günde fiş kesilmemiş; gün yalnız Lokmo'da kapanır";
    public const string PlanZWithBank = "Yazarkasa gün sonu ve banka gün sonu alınır";
    /// <summary>
    /// Each PlanZLegal variant describes one setup for the fiscal report and the bank end-of-day.
    /// They are: both taken together; the bank close taken separately on the payment device; the
    /// register's own bank app doing it; a device that cannot be commanded, so the user takes both
    /// by hand; a simulator with no fiscal value; and a trial that takes no report.
    /// </summary>
    public const string PlanZLegalPavoOn = "yazarkasa gün sonu raporu + Pavo banka gün sonu, birlikte";
    public const string PlanZLegalPavoOff = "yazarkasa gün sonu raporu · banka gün sonu bu işletmede Lokmo'dan alınmıyor: Pavo cihazından ayrıca alın (Yönetim → Bağlantılar → ÖKC'den açılabilir)";
    public const string PlanZLegalHugin = "yazarkasa gün sonu raporu · banka gün sonunu yazarkasanın banka uygulaması birlikte yapar (cihaz ayarı)";
    public const string PlanZLegalToken = "Token: Lokmo bu cihaza gün sonu komutu gönderemez. Gün sonu raporunu ve banka gün sonunu yazarkasadan alın; gün kapatma onsuz tamamlanmaz";
    public const string PlanZLegalSimulator = "yazarkasa gün sonu raporu (simülatör: mali değeri yok)";
    public const string PlanZLegalTrial = "deneme sürümü: yazarkasa raporu alınmaz";
    public const string PlanLock = "Gün kilitlenir, rapor yazdırılır, patrona gönderilir";
    public const string PlanLockLegal = "POS gün sonu · rapor yazıcısı · Patron uygulaması (açıksa)";

    public const string Irreversible = "Bu işlem geri alınamaz: kapanan güne ait adisyonlar değiştirilemez. Yetkili PIN'i bir kez istenir.";
    public const string ApprovalAction = "Günü kapat";
    /// <summary>
    /// The five-minute figure is wording only; no timeout is defined in this class.
    /// </summary>
    public const string Running = "Kasa kapanıyor, yazarkasa gün sonu alınıyor… Yazarkasa yanıt vermezse en çok 5 dakika sürer.";
    /// <summary>
    /// {0} is followed only by a space and the next sentence, so the inserted reason should end
    /// with its own punctuation. The text promises that a retry neither closes the register again
    /// nor takes the report twice.
    /// </summary>
    public const string ZFailedAfterCashFormat = "Kasa kapandı, ancak yazarkasa gün sonu alınamadı: {0} Sorunu giderip Tekrar dene'ye basın; kasa yeniden kapatılmaz, rapor ikinci kez alınmaz.";
    public const string ZFailedFormat = "Gün kapatılamadı: {0}";
    public const string RetryRun = "Tekrar dene";
    /// <summary>
    /// Begins with a space, so appending it right after another message keeps the sentences apart.
    /// </summary>
    public const string BankEodFailedHint = " Banka bağlantısı düzelmiyorsa: Yönetim → Bağlantılar → ÖKC'de \"Z ile birlikte banka gün sonunu da al\" kutusunu kapatıp Z'yi alın, banka gün sonunu sonra Pavo cihazından alın.";

    /// <summary>
    /// {1} follows the weekday after " · "; SummaryHeaderNoZFormat is the same header without that
    /// second part, for days without a fiscal report.
    /// </summary>
    public const string SummaryHeaderFormat = "{0:dd.MM.yyyy dddd} · {1}";
    public const string SummaryHeaderNoZFormat = "{0:dd.MM.yyyy dddd}";
    public const string NetSales = "Günün cirosu";
    public const string Orders = "Adisyon";
    public const string AverageFormat = "ortalama {0}";
    /// <summary>
    /// {0} is the number of sales (receipts) and {1} the average sale amount.
    /// </summary>
    public const string SalesAndAverageFormat = "{0} satış (fiş) · ortalama satış {1}";
    public const string Payments = "Ödeme dağılımı";
    public const string Voids = "İptaller";
    /// <summary>
    /// Puts the second argument in parentheses after the first, so "X" and 4 give "X (4)".
    /// </summary>
    public const string VoidsFormat = "{0} ({1})";
    public const string Comps = "İkramlar";
    public const string CashDifference = "Kasa farkı";
    /// <summary>
    /// {0} is the number of receipts that differ between the payment device and the POS records.
    /// </summary>
    public const string PavoIssueFormat = "Pavo'da {0} fiş Lokmo'dan farklı";
    public const string PavoIssueDetail = "Cihazdan iptal edilmiş ya da tutarı farklı satış. İnceleyip Lokmo'da da iptal edebilirsiniz.";
    public const string PavoDocumentFailedFormat = "{0} satışta ödeme alındı, e-belge oluşmadı";
    public const string PavoDocumentFailedDetail = "Müşteri belgesiz kalmış olabilir. Belgeyi Pavo Satış Portalı'ndan yeniden gönderin; gün sonunu engellemez.";
    public const string Inspect = "İncele";
    public const string Printed = "Gün sonu raporu rapor yazıcısına gönderildi";
    public const string Reprint = "Raporu yeniden yazdır";
    public const string Reprinted = "Rapor yeniden yazıcıya gönderildi";
    public const string OwnerSent = "Patron uygulamasına gönderildi";
    /// <summary>
    /// OwnerSent, OwnerQueued and OwnerRejected are three distinct delivery states for the owner
    /// report, and OwnerResend labels the action that sends it again.
    /// </summary>
    public const string OwnerQueued = "Patron uygulamasına gönderiliyor (internet varsa birkaç dakika içinde)";
    public const string OwnerRejected = "Patron uygulamasına gönderilemedi";
    public const string OwnerResend = "Patrona gönder";

    public const string HandoverButton = "Kasayı devret";
    public const string HandoverTitle = "Kasayı devret";
    public const string HandoverSubtitle = "Gün kapanmaz, yazarkasaya dokunulmaz.";
    public const string HandoverPrompt = "Çekmecedeki nakdi sayıp yazın";
    /// <summary>
    /// Describes the handover: the register closes with the counted amount, the program signs out,
    /// and the next person signs in with their own PIN to reopen it with the opening amount
    /// prefilled.
    /// </summary>
    public const string HandoverSteps = "Devret'e basınca: bu kasa sayılan tutarla kapanır (fark kayda geçer), program çıkış yapar. Devralan kişi kendi PIN'iyle girer, Kasa ekranında açılış tutarı hazır gelir; tek dokunuşla kasayı açar.";
    public const string HandoverConfirm = "Devret";
    public const string HandoverApproval = "Kasa devri (kasa kapanışı)";
    public const string HandoverSignedOutFormat = "Kasa devredildi: {0}. Devralan kişi PIN'iyle girip Kasa ekranından kasayı açsın (açılış tutarı hazır).";
    /// <summary>
    /// {0} fills the slot after "Devir:", {1} the person who handed over and {2} the handover time
    /// as HH:mm.
    /// </summary>
    public const string HandoverInfoFormat = "Devir: {0} · {1} devretti ({2:HH:mm}). Tutarı kontrol edip Kasayı aç'a basın.";
    public const string BankEodFailedTitle = "Banka gün sonu alınamadı";
    public const string BankEodFailedDetail = "Yazarkasa gün sonu alındı, gün kapandı. Kartlı satışların banka kapanışı yapılamadı: Pavo cihazından alın ya da Tekrar dene'ye basın.";
    public const string BankEodRetry = "Tekrar dene";
    public const string BankEodDone = "Banka gün sonu alındı.";
    public const string BankEodRunning = "Banka gün sonu alınıyor…";
    public const string BankEodReminderTitle = "Banka gün sonu alınmamış";
    /// <summary>
    /// The two reminder variants differ in what they tell the user to do: this one warns that card
    /// payments may be refused, and BankEodReminderDeviceFormat sends the user to the register
    /// device. {0} is the day in both.
    /// </summary>
    public const string BankEodReminderFormat = "{0} günü banka gün sonu alınamadı. Kartlı satıştan önce alın; alınmazsa Pavo kartı reddedebilir (\"banka gün sonu istiyor\").";
    public const string BankEodReminderDeviceFormat = "{0} günü banka gün sonu alınamadı. Kartlı satıştan önce yazarkasa cihazından alın.";
    public const string BankEodRetryNow = "Şimdi al";
    public const string BankEodContinue = "Yine de devam";

    public const string NextDayHint = "Yeni gün başladı. Kasayı açmak için Kasa ekranında açılış nakdini girin.";
    public const string PreviousDayClosedHint = "Önceki gün kapandı. Bugünü de kapatmak için yeniden Günü Kapat'a basın.";
    public const string NextPendingHintFormat = "Sırada {0:dd.MM.yyyy} günü var; o da kapatılmalı.";
    public const string NextPendingButton = "Sıradaki günü kapat";
    public const string LeftInDrawerFormat = "Yeni güne devreden: {0}";
    public const string LeftInDrawerChange = "Bir kısmını aldım";
    public const string LeftInDrawerAsk = "Kasada bırakılan nakit";
    /// <summary>
    /// States the rule that the cash left in the drawer cannot exceed the counted amount; this
    /// class only holds the message.
    /// </summary>
    public const string LeftInDrawerTooMuch = "Bırakılan tutar sayılandan büyük olamaz.";
    public const string CarrySummaryFormat = "Yeni güne devreden nakit: {0}. Kasa ilk işlemde bu tutarla kendiliğinden açılır.";

    public const string CarryTitle = "Yeni gün hazır";
    /// <summary>
    /// {0} is the opening cash taken from the amount left at the last close.
    /// </summary>
    public const string CarryInfoFormat = "Kasa ilk işlemde kendiliğinden açılır. Açılış nakdi: {0} (son kapanışta bırakılan).";
    public const string CarryOpenNow = "Şimdi aç";

    // Canlı gün durumu (gün sonu ekranının üstündeki özet band).
    public const string LiveTitle = "Bugün · anlık";
    public const string LiveCash = "Nakit";
    /// <summary>
    /// Unlike BreakdownExpected, the live cash figure is described as sales only, without opening
    /// cash or withdrawals.
    /// </summary>
    public const string LiveCashHint = "Yalnız nakit satış. Açılış parası ve kasa çıkışları dahil değil.";
    public const string LiveCard = "Kart";
    public const string LiveOther = "Diğer";
    public const string LiveTotal = "Toplam tahsilat";
    public const string LiveOpen = "Açık adisyon";
    public const string LiveOpenFormat = "{0} · {1}";
    public const string LiveFailed = "Anlık durum okunamadı. Yenile'ye basın.";
    /// <summary>
    /// {0} is the earlier day still open; the band text makes clear that the live figures cover
    /// today only.
    /// </summary>
    public const string LivePendingFormat = "{0:dd.MM.yyyy} günü henüz kapatılmadı; bu band yalnız bugünü gösterir.";
}
