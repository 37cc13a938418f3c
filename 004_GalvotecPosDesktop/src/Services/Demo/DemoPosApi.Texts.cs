using System.Globalization;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The text holders the demo pieces name (Texts, WinText, U, S, DemoData, ...). Their members are
// resource keys: each looks its text up in the desktop's string resources by its own name and
// shows the name when no text is there, as the desktop's other texts do (DeliveryTexts). The
// holders whose names are hidden (T.Apps, T.Resources, C, API, Nls and ApiMessages' short
// members) are not decoded: each of their members returns its own name.
public sealed partial class DemoPosApi
{
    private static string R(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

    private static class DisplayTexts
    {
        public static string Common_Kayit_Yok => R(nameof(Common_Kayit_Yok));
        public static string Common_Tekrar_Dene => R(nameof(Common_Tekrar_Dene));
        public static string Format_HH_mm => R(nameof(Format_HH_mm));
        public static string PoCloudApi_MasaBul_Bulunamadi => R(nameof(PoCloudApi_MasaBul_Bulunamadi));
        public static string PoCloudApi_MasaBul_OtherTableConflict => R(nameof(PoCloudApi_MasaBul_OtherTableConflict));
        public static string PoCloudApi_SaveReservation_PastTime => R(nameof(PoCloudApi_SaveReservation_PastTime));
        public static string PoCloudApi_SaveReservation_PastTimeRetry => R(nameof(PoCloudApi_SaveReservation_PastTimeRetry));
        public static string PoCloudApi_SeatPreOrder_MasadaAktifRezervasyonVar => R(nameof(PoCloudApi_SeatPreOrder_MasadaAktifRezervasyonVar));
        public static string Rez_Detay_Msg_SayfaYenile => R(nameof(Rez_Detay_Msg_SayfaYenile));
        public static string Rez_Dialog_Msg_YalnizcaBekleyenDuzenlenebilir => R(nameof(Rez_Dialog_Msg_YalnizcaBekleyenDuzenlenebilir));
        public static string Rez_Hesap_Karari_OnSiparisBugunyeKalir => R(nameof(Rez_Hesap_Karari_OnSiparisBugunyeKalir));
        public static string Rez_Hesap_Karari_YalnizcaAktifAktarma => R(nameof(Rez_Hesap_Karari_YalnizcaAktifAktarma));
        public static string Rez_Listesi_Menu_GelmediMi => R(nameof(Rez_Listesi_Menu_GelmediMi));
        public static string Rez_Msg_MasaRezerveli => R(nameof(Rez_Msg_MasaRezerveli));
        public static string Rez_Msg_MasadaZatenRez => R(nameof(Rez_Msg_MasadaZatenRez));
        public static string Rez_Msg_MusteriAdiGir => R(nameof(Rez_Msg_MusteriAdiGir));
        public static string Rez_Msg_PlandaDokunup => R(nameof(Rez_Msg_PlandaDokunup));
        public static string Rez_Musaitlik_Ayrac => R(nameof(Rez_Musaitlik_Ayrac));
        public static string Rez_Name_IptalEt => R(nameof(Rez_Name_IptalEt));
        public static string Telefon_OnEk_10Hane => R(nameof(Telefon_OnEk_10Hane));
        public static string Telefon_OnEk_11Hane => R(nameof(Telefon_OnEk_11Hane));
    }

    private static class Texts
    {
        public static string DemoDuhetEKoduaDyeshinuarsheAe => R(nameof(DemoDuhetEKoduaDyeshinuarsheAe));
        public static string DemoKategorianEZgjedhurNukU => R(nameof(DemoKategorianEZgjedhurNukU));
        public static string DemoKerkohetPinIMenaxherit => R(nameof(DemoKerkohetPinIMenaxherit));
        public static string DemoKyquniPerseri => R(nameof(DemoKyquniPerseri));
        public static string DemoLiria => R(nameof(DemoLiria));
        public static string DemoNdryshoniPinOsheNukMundP => R(nameof(DemoNdryshoniPinOsheNukMundP));
        public static string DemoNukKeniLejePerKetVeprim => R(nameof(DemoNukKeniLejePerKetVeprim));
        public static string DemoNukUDefiniuarTatimi => R(nameof(DemoNukUDefiniuarTatimi));
        public static string DemoNukUGjeteTatimi => R(nameof(DemoNukUGjeteTatimi));
        public static string DemoOngaSheFshati => R(nameof(DemoOngaSheFshati));
        public static string DemoPersonelrPersonilIAyoNukKaLejaNe => R(nameof(DemoPersonelrPersonilIAyoNukKaLejaNe));
        public static string DemoPinAktualAsheSaktesisht => R(nameof(DemoPinAktualAsheSaktesisht));
        public static string DemoPinSheGjenden => R(nameof(DemoPinSheGjenden));
        public static string DemoPorosiaEMbyllurNukNdryshohet => R(nameof(DemoPorosiaEMbyllurNukNdryshohet));
        public static string DemoPorosiaNukUGjet => R(nameof(DemoPorosiaNukUGjet));
        public static string DemoTepeShumePinSoNursheShkruajeU => R(nameof(DemoTepeShumePinSoNursheShkruajeU));
        public static string KategoriaNukU => R(nameof(KategoriaNukU));
        public static string KerkohetMiratimi => R(nameof(KerkohetMiratimi));
        public static string KujdesZgjidhniStafin => R(nameof(KujdesZgjidhniStafin));
        public static string NukKeniLeje => R(nameof(NukKeniLeje));
        public static string NukUGjeTatimi => R(nameof(NukUGjeTatimi));
        public static string PinEZgjedhurTashmeNga => R(nameof(PinEZgjedhurTashmeNga));
        public static string PinGabimIPavlefshem => R(nameof(PinGabimIPavlefshem));
        public static string PinGabimeTepeShumeLlogariaU => R(nameof(PinGabimeTepeShumeLlogariaU));
        public static string PinIpasOsheIdentikeMeAk => R(nameof(PinIpasOsheIdentikeMeAk));
        public static string PinMenaxher => R(nameof(PinMenaxher));
        public static string PinTashmeIPerdoretur => R(nameof(PinTashmeIPerdoretur));
        public static string PorosiaEMbyllur => R(nameof(PorosiaEMbyllur));
        public static string SesioniKaSkaduar => R(nameof(SesioniKaSkaduar));
        public static string TatimiNukU => R(nameof(TatimiNukU));
        public static string ValidimDeshtoi => R(nameof(ValidimDeshtoi));
    }

    private static class WinText
    {
        public static string ConversionNotFound => R(nameof(ConversionNotFound));
        public static string ConversionNotFoundD => R(nameof(ConversionNotFoundD));
        public static string LicenseNotOperational => R(nameof(LicenseNotOperational));
        public static string LicenseNotOperationalD => R(nameof(LicenseNotOperationalD));
        public static string LicenseRestricted => R(nameof(LicenseRestricted));
        public static string LicenseRestrictedD => R(nameof(LicenseRestrictedD));
        public static string LoyPayVoidPrefix => R(nameof(LoyPayVoidPrefix));
        public static string LoyRewCouponName => R(nameof(LoyRewCouponName));
        public static string LoyRewInvalid => R(nameof(LoyRewInvalid));
        public static string LoyRewInvalidD => R(nameof(LoyRewInvalidD));
        public static string LoyRewNotFoundD => R(nameof(LoyRewNotFoundD));
        public static string LoyTxNoVPIN => R(nameof(LoyTxNoVPIN));
        public static string LoyTxNotVoidable => R(nameof(LoyTxNotVoidable));
        public static string LoyTxNotVoidableD => R(nameof(LoyTxNotVoidableD));
        public static string LoyUnused => R(nameof(LoyUnused));
        public static string LoyVoidActivity => R(nameof(LoyVoidActivity));
        public static string NoUser => R(nameof(NoUser));
        public static string NotFound => R(nameof(NotFound));
        public static string PermissionDenied => R(nameof(PermissionDenied));
        public static string PermissionDeniedD => R(nameof(PermissionDeniedD));
        public static string ProductImageUrlPrefix => R(nameof(ProductImageUrlPrefix));
        public static string ProductNotFoundD => R(nameof(ProductNotFoundD));
        public static string StockItemNotFoundD => R(nameof(StockItemNotFoundD));
        public static string UnitIncompatible => R(nameof(UnitIncompatible));
        public static string UnitIncompatibleEnd => R(nameof(UnitIncompatibleEnd));
        public static string UnitIncompatibleFrom => R(nameof(UnitIncompatibleFrom));
        public static string UnitIncompatibleTo => R(nameof(UnitIncompatibleTo));
        public static string WarehouseInvalid => R(nameof(WarehouseInvalid));
        public static string WarehouseInvalidD => R(nameof(WarehouseInvalidD));
    }

    private static class U
    {
        public static string Err_ActiveOrderExists => R(nameof(Err_ActiveOrderExists));
        public static string Err_Forbidden => R(nameof(Err_Forbidden));
        public static string Err_NotFound => R(nameof(Err_NotFound));
        public static string Err_QrCardsInvalidating => R(nameof(Err_QrCardsInvalidating));
        public static string Off_AreaActiveOrder => R(nameof(Off_AreaActiveOrder));
        public static string Off_AreaNotFound => R(nameof(Off_AreaNotFound));
        public static string Off_CashReportForbidden => R(nameof(Off_CashReportForbidden));
        public static string Off_CashSessionNotFound => R(nameof(Off_CashSessionNotFound));
        public static string Off_CategoryNotFound => R(nameof(Off_CategoryNotFound));
        public static string Off_ModifierGroupNotFound => R(nameof(Off_ModifierGroupNotFound));
        public static string Off_OthersCashForbidden => R(nameof(Off_OthersCashForbidden));
        public static string Off_ProductNotFound => R(nameof(Off_ProductNotFound));
        public static string Off_QrCardsInvalidating => R(nameof(Off_QrCardsInvalidating));
        public static string Off_TableActiveOrder => R(nameof(Off_TableActiveOrder));
        public static string Off_TableNotFound => R(nameof(Off_TableNotFound));
    }

    private static class Str
    {
        public static string ModifierNotFound => R(nameof(ModifierNotFound));
        public static string NotFound => R(nameof(NotFound));
        public static string ProductNotFoundMenu => R(nameof(ProductNotFoundMenu));
        public static string RecipeBaseNotForDefault => R(nameof(RecipeBaseNotForDefault));
        public static string RecipeMissingBase => R(nameof(RecipeMissingBase));
        public static string RecipeNotFound => R(nameof(RecipeNotFound));
        public static string RecipePortionNotOfProduct => R(nameof(RecipePortionNotOfProduct));
        public static string ScopeInvOpening => R(nameof(ScopeInvOpening));
        public static string ScopeInvPurchase => R(nameof(ScopeInvPurchase));
        public static string ScopeInvSupplierReturn => R(nameof(ScopeInvSupplierReturn));
        public static string ScopeInvTransfer => R(nameof(ScopeInvTransfer));
        public static string ScopeInvWaste => R(nameof(ScopeInvWaste));
        public static string StockDocEmptyLines => R(nameof(StockDocEmptyLines));
        public static string StockDocLinePriceRequired => R(nameof(StockDocLinePriceRequired));
        public static string StockDocLineQtyPositive => R(nameof(StockDocLineQtyPositive));
        public static string StockItemNotTracked => R(nameof(StockItemNotTracked));
        public static string StockModEffectZero => R(nameof(StockModEffectZero));
        public static string StockTransferSame => R(nameof(StockTransferSame));
        public static string StockWasteOutOfRange => R(nameof(StockWasteOutOfRange));
        public static string Validation => R(nameof(Validation));
        public static string ValidationError => R(nameof(ValidationError));
    }

    private static class Lang
    {
        public static string All => R(nameof(All));
        public static string strItemName => R(nameof(strItemName));
        public static string strReasonStockCategoryNotFound => R(nameof(strReasonStockCategoryNotFound));
        public static string strReasonStockMenuLinkConflict => R(nameof(strReasonStockMenuLinkConflict));
        public static string strReasonStockMenuLinkRecipeConflict => R(nameof(strReasonStockMenuLinkRecipeConflict));
        public static string strReasonStockMenuLinkRequestInvalid => R(nameof(strReasonStockMenuLinkRequestInvalid));
        public static string strReasonStockMenuLinkRequiresResale => R(nameof(strReasonStockMenuLinkRequiresResale));
        public static string strReasonStockProductNotFound => R(nameof(strReasonStockProductNotFound));
        public static string strRecipeName => R(nameof(strRecipeName));
        public static string strStockMenuLinkConflict => R(nameof(strStockMenuLinkConflict));
        public static string strStockMenuLinkRecipeConflict => R(nameof(strStockMenuLinkRecipeConflict));
        public static string strStockMenuLinkRequestInvalid => R(nameof(strStockMenuLinkRequestInvalid));
        public static string strStockMenuLinkRequiresResale => R(nameof(strStockMenuLinkRequiresResale));
        public static string strStockPackOption => R(nameof(strStockPackOption));
        public static string strStockProductNotFound => R(nameof(strStockProductNotFound));
        public static string strStockRecipeUnitIncompatible => R(nameof(strStockRecipeUnitIncompatible));
    }

    private static class AppStrings
    {
        public static string DemoApiBladWalidacji => R(nameof(DemoApiBladWalidacji));
        public static string DemoApiBrakPrzedZamowienia => R(nameof(DemoApiBrakPrzedZamowienia));
        public static string DemoApiBrakZaliczki => R(nameof(DemoApiBrakZaliczki));
        public static string DemoApiBrakZamowienia => R(nameof(DemoApiBrakZamowienia));
        public static string DemoApiKonflictZaliczkaJuzPrzyjeta => R(nameof(DemoApiKonflictZaliczkaJuzPrzyjeta));
        public static string DemoApiKonflikt => R(nameof(DemoApiKonflikt));
        public static string DemoApiNieZnaleziono => R(nameof(DemoApiNieZnaleziono));
        public static string DemoApiPrzedZamowienieJuzPrzenies => R(nameof(DemoApiPrzedZamowienieJuzPrzenies));
        public static string DemoApiRezerwacjaNieAktywna => R(nameof(DemoApiRezerwacjaNieAktywna));
        public static string DemoApiRezerwacjaNieIstnieje => R(nameof(DemoApiRezerwacjaNieIstnieje));
        public static string DemoApiTrybGotowka => R(nameof(DemoApiTrybGotowka));
        public static string DemoApiZaliczkaBezKasy => R(nameof(DemoApiZaliczkaBezKasy));
        public static string DemoApiZaliczkaDodatnia => R(nameof(DemoApiZaliczkaDodatnia));
        public static string DemoApiZaliczkaUzytaJakoPlatnosc => R(nameof(DemoApiZaliczkaUzytaJakoPlatnosc));
        public static string DemoApiZamowienieInnyStolik => R(nameof(DemoApiZamowienieInnyStolik));
        public static string DemoApiZamowienieNieIstnieje => R(nameof(DemoApiZamowienieNieIstnieje));
        public static string DemoApiZwrotNiemozliwy => R(nameof(DemoApiZwrotNiemozliwy));
        public static string DemoApiZwrotPrzepaczai => R(nameof(DemoApiZwrotPrzepaczai));
    }

    private static class Msg
    {
        public static string NotFound => R(nameof(NotFound));
        public static string Validation => R(nameof(Validation));
    }

    private static class BackupR
    {
        public static string CtpAmountRange => R(nameof(CtpAmountRange));
        public static string CtpCloudDisabled => R(nameof(CtpCloudDisabled));
        public static string CtpCloudMismatch => R(nameof(CtpCloudMismatch));
        public static string CtpOfflineLimit => R(nameof(CtpOfflineLimit));
        public static string CtpUnavailable => R(nameof(CtpUnavailable));
        public static string GalriFenAlert => R(nameof(GalriFenAlert));
        public static string LoyaltyConfigPrompt => R(nameof(LoyaltyConfigPrompt));
        public static string LoyaltyLockedMessage => R(nameof(LoyaltyLockedMessage));
        public static string LoyaltyOfflineApiMessage => R(nameof(LoyaltyOfflineApiMessage));
        public static string ValidationTitle => R(nameof(ValidationTitle));
    }

    private static class DemoData
    {
        public const string ReplicaBranchId = "70000000-0000-0000-0000-000000000002";
        public static string BakedPotatoes => R(nameof(BakedPotatoes));
        public static string BakedPotatoesNote => R(nameof(BakedPotatoesNote));
        public static string Bar => R(nameof(Bar));
        public static string BarBulk => R(nameof(BarBulk));
        public static string BarBulkNote => R(nameof(BarBulkNote));
        public static string Canister => R(nameof(Canister));
        public static string Carton => R(nameof(Carton));
        public static string Codfish => R(nameof(Codfish));
        public static string Crate => R(nameof(Crate));
        public static string CrateItemA => R(nameof(CrateItemA));
        public static string CrateItemABatchNote => R(nameof(CrateItemABatchNote));
        public static string CrateItemANote => R(nameof(CrateItemANote));
        public static string CrateItemB => R(nameof(CrateItemB));
        public static string CrateItemBBatchNote => R(nameof(CrateItemBBatchNote));
        public static string CrateItemBNote => R(nameof(CrateItemBNote));
        public static string CrateItemC => R(nameof(CrateItemC));
        public static string CrateItemCBatchNote => R(nameof(CrateItemCBatchNote));
        public static string CrateItemCNote => R(nameof(CrateItemCNote));
        public static string CrateItemD => R(nameof(CrateItemD));
        public static string CrateItemDNote => R(nameof(CrateItemDNote));
        public static string Cup => R(nameof(Cup));
        public static string DemoBranchCode => R(nameof(DemoBranchCode));
        public static string DemoBranchName => R(nameof(DemoBranchName));
        public static string DemoSeedAdmin => R(nameof(DemoSeedAdmin));
        public static string DemoSeededPackageImport => R(nameof(DemoSeededPackageImport));
        public static string DemoSourceBranchName => R(nameof(DemoSourceBranchName));
        public static string DemoUser => R(nameof(DemoUser));
        public static string FiscalInvalid => R(nameof(FiscalInvalid));
        public static string Fish => R(nameof(Fish));
        public static string FishPrepByKitchen => R(nameof(FishPrepByKitchen));
        public static string FishPrepByKitchenGrilled => R(nameof(FishPrepByKitchenGrilled));
        public static string FishPrepByKitchenSpicy => R(nameof(FishPrepByKitchenSpicy));
        public static string FlatbreadDough => R(nameof(FlatbreadDough));
        public static string FlatbreadDoughBall => R(nameof(FlatbreadDoughBall));
        public static string FlatbreadDoughNote => R(nameof(FlatbreadDoughNote));
        public static string FlatbreadPrep => R(nameof(FlatbreadPrep));
        public static string Fries => R(nameof(Fries));
        public static string FriesNote => R(nameof(FriesNote));
        public static string Kitchen => R(nameof(Kitchen));
        public static string MainWarehouse => R(nameof(MainWarehouse));
        public static string ModifierExtraDough => R(nameof(ModifierExtraDough));
        public static string ModifierLessBakedPotatoes => R(nameof(ModifierLessBakedPotatoes));
        public static string Mozzarella => R(nameof(Mozzarella));
        public static string MozzarellaNote => R(nameof(MozzarellaNote));
        public static string NotFound => R(nameof(NotFound));
        public static string OpeningBalanceNote => R(nameof(OpeningBalanceNote));
        public static string Other => R(nameof(Other));
        public static string Pack => R(nameof(Pack));
        public static string Packaging => R(nameof(Packaging));
        public static string PackagingPieces => R(nameof(PackagingPieces));
        public static string PackagingPiecesNote => R(nameof(PackagingPiecesNote));
        public static string Pantry => R(nameof(Pantry));
        public static string PantryA => R(nameof(PantryA));
        public static string PantryANote => R(nameof(PantryANote));
        public static string PantryB => R(nameof(PantryB));
        public static string PantryBNote => R(nameof(PantryBNote));
        public static string PantryC => R(nameof(PantryC));
        public static string PantryCNote => R(nameof(PantryCNote));
        public static string PantryD => R(nameof(PantryD));
        public static string PantryDNote => R(nameof(PantryDNote));
        public static string PantryLiquid => R(nameof(PantryLiquid));
        public static string PantryLiquidNote => R(nameof(PantryLiquidNote));
        public static string PantryPieces => R(nameof(PantryPieces));
        public static string PantryPiecesNote => R(nameof(PantryPiecesNote));
        public static string PinConflict => R(nameof(PinConflict));
        public static string Portion => R(nameof(Portion));
        public static string Potato => R(nameof(Potato));
        public static string Prepared => R(nameof(Prepared));
        public static string PreparedItem => R(nameof(PreparedItem));
        public static string PreparedItemNote => R(nameof(PreparedItemNote));
        public static string Recipe01 => R(nameof(Recipe01));
        public static string Recipe02 => R(nameof(Recipe02));
        public static string Recipe03 => R(nameof(Recipe03));
        public static string Recipe04 => R(nameof(Recipe04));
        public static string Recipe05 => R(nameof(Recipe05));
        public static string Recipe06 => R(nameof(Recipe06));
        public static string Recipe07 => R(nameof(Recipe07));
        public static string Recipe08 => R(nameof(Recipe08));
        public static string Recipe09 => R(nameof(Recipe09));
        public static string Recipe10 => R(nameof(Recipe10));
        public static string Recipe11 => R(nameof(Recipe11));
        public static string Recipe12 => R(nameof(Recipe12));
        public static string Recipe13 => R(nameof(Recipe13));
        public static string Recipe14 => R(nameof(Recipe14));
        public static string Recipe15 => R(nameof(Recipe15));
        public static string RecoveryAdminPrefix => R(nameof(RecoveryAdminPrefix));
        public static string RecoveryAdminSuffix => R(nameof(RecoveryAdminSuffix));
        public static string RecoveryCodeWrong => R(nameof(RecoveryCodeWrong));
        public static string RecoveryPurposeAdmin => R(nameof(RecoveryPurposeAdmin));
        public static string RecoveryPurposeCloud => R(nameof(RecoveryPurposeCloud));
        public static string RecoveryPurposeOperator => R(nameof(RecoveryPurposeOperator));
        public static string RecoveryStatusApproved => R(nameof(RecoveryStatusApproved));
        public static string RecoveryStatusInvalid => R(nameof(RecoveryStatusInvalid));
        public static string RecoveryTargetNotEligible => R(nameof(RecoveryTargetNotEligible));
        public static string RecoveryTicketGone => R(nameof(RecoveryTicketGone));
        public static string Salmon => R(nameof(Salmon));
        public static string SidePieces => R(nameof(SidePieces));
        public static string SidePiecesNote => R(nameof(SidePiecesNote));
        public static string SideVegetables => R(nameof(SideVegetables));
        public static string SideVegetablesNote => R(nameof(SideVegetablesNote));
        public static string SmallCrate => R(nameof(SmallCrate));
        public static string Spinach => R(nameof(Spinach));
        public static string SpinachNote => R(nameof(SpinachNote));
        public static string Supplier1Contact => R(nameof(Supplier1Contact));
        public static string Supplier1Email => R(nameof(Supplier1Email));
        public static string Supplier1InvoiceNumber => R(nameof(Supplier1InvoiceNumber));
        public static string Supplier1Lot1 => R(nameof(Supplier1Lot1));
        public static string Supplier1Lot2 => R(nameof(Supplier1Lot2));
        public static string Supplier1Lot3 => R(nameof(Supplier1Lot3));
        public static string Supplier1Name => R(nameof(Supplier1Name));
        public static string Supplier1Phone => R(nameof(Supplier1Phone));
        public static string Supplier2Contact => R(nameof(Supplier2Contact));
        public static string Supplier2Email => R(nameof(Supplier2Email));
        public static string Supplier2InvoiceNumber => R(nameof(Supplier2InvoiceNumber));
        public static string Supplier2Name => R(nameof(Supplier2Name));
        public static string Supplier3Email => R(nameof(Supplier3Email));
        public static string Supplier3InvoiceNumber => R(nameof(Supplier3InvoiceNumber));
        public static string Supplier3Lot1 => R(nameof(Supplier3Lot1));
        public static string Supplier3Name => R(nameof(Supplier3Name));
        public static string Supplier3Phone => R(nameof(Supplier3Phone));
        public static string Tea => R(nameof(Tea));
        public static string TeaNote => R(nameof(TeaNote));
        public static string TomatoSauce => R(nameof(TomatoSauce));
        public static string TomatoSauceNote => R(nameof(TomatoSauceNote));
        public static string Tuna => R(nameof(Tuna));
        public static string ValidationFailed => R(nameof(ValidationFailed));
    }

    private static class S
    {
        /// <summary>Most suggestion rows a list returns.</summary>
        public const int M400 = 400;
        public static string Box => R(nameof(Box));
        public static string C1Category => R(nameof(C1Category));
        public static string C1Initial => R(nameof(C1Initial));
        public static string C1ItemCode => R(nameof(C1ItemCode));
        public static string C1ItemName => R(nameof(C1ItemName));
        public static string C1SuppPhone => R(nameof(C1SuppPhone));
        public static string C1SuppPhoneMasked => R(nameof(C1SuppPhoneMasked));
        public static string C1SuppTax => R(nameof(C1SuppTax));
        public static string C1Supplier => R(nameof(C1Supplier));
        public static string DocNoFormat => R(nameof(DocNoFormat));
        public static string Elrez => R(nameof(Elrez));
        public static string HintItemHidden => R(nameof(HintItemHidden));
        public static string HintPositive => R(nameof(HintPositive));
        public static string HintPurchaseDraftNotFound => R(nameof(HintPurchaseDraftNotFound));
        public static string Iskara => R(nameof(Iskara));
        public static string Kz => R(nameof(Kz));
        public static string MsgPurchaseDraftMissing => R(nameof(MsgPurchaseDraftMissing));
        public static string MsgQuantityMustBePositive => R(nameof(MsgQuantityMustBePositive));
        public static string MsgStockItemNotTracked => R(nameof(MsgStockItemNotTracked));
        public static string Msn => R(nameof(Msn));
        public static string N => R(nameof(N));
        public static string Prefix => R(nameof(Prefix));
        public static string SPrefix => R(nameof(SPrefix));
        public static string Sarf => R(nameof(Sarf));
        public static string W => R(nameof(W));
    }

    private static class LocalizationService
    {
        public static string Tr(string key) => R(key);
        public static string CurrentCultureCode => CultureInfo.CurrentUICulture.Name;
        public static string CashierDemo => R(nameof(CashierDemo));
        public static string DefaultDeliveryChannel => R(nameof(DefaultDeliveryChannel));
        public static string DeliveryTicketPreviewCodeLabel => R(nameof(DeliveryTicketPreviewCodeLabel));
        public static string DeliveryTicketPreviewFooter => R(nameof(DeliveryTicketPreviewFooter));
        public static string DeliveryTicketPreviewHeader => R(nameof(DeliveryTicketPreviewHeader));
        public static string DemoCompanyName => R(nameof(DemoCompanyName));
        public static string DemoDiscountLine => R(nameof(DemoDiscountLine));
        public static string DemoKitchenTestDescription => R(nameof(DemoKitchenTestDescription));
        public static string DemoMachineCode => R(nameof(DemoMachineCode));
        public static string DemoOwnerName => R(nameof(DemoOwnerName));
        public static string DemoPlan => R(nameof(DemoPlan));
        public static string DemoPlateLine => R(nameof(DemoPlateLine));
        public static string DemoPrintDefault => R(nameof(DemoPrintDefault));
        public static string DemoPrinterAlertDescription => R(nameof(DemoPrinterAlertDescription));
        public static string DemoProvisioningRevision => R(nameof(DemoProvisioningRevision));
        public static string DemoSource => R(nameof(DemoSource));
        public static string DemoSubtotalLine => R(nameof(DemoSubtotalLine));
        public static string DemoTableSummary => R(nameof(DemoTableSummary));
        public static string DemoTestPrintDescription => R(nameof(DemoTestPrintDescription));
        public static string DemoTestPrintPreview => R(nameof(DemoTestPrintPreview));
        public static string DemoTestPrintSuffix => R(nameof(DemoTestPrintSuffix));
        public static string DemoTestPrinter => R(nameof(DemoTestPrinter));
        public static string DrinkAyran => R(nameof(DrinkAyran));
        public static string ErrorLicenseBlockedState => R(nameof(ErrorLicenseBlockedState));
        public static string ErrorLicenseGraceTitle => R(nameof(ErrorLicenseGraceTitle));
        public static string ErrorPrintJobNotFound => R(nameof(ErrorPrintJobNotFound));
        public static string ErrorPrinterNamesRequiredUnique => R(nameof(ErrorPrinterNamesRequiredUnique));
        public static string ErrorReasonInvalidPrinterConfig => R(nameof(ErrorReasonInvalidPrinterConfig));
        public static string ErrorReasonJobNotFound => R(nameof(ErrorReasonJobNotFound));
        public static string ErrorReasonLicenseInsufficient => R(nameof(ErrorReasonLicenseInsufficient));
        public static string ErrorReasonLicenseReadOnly => R(nameof(ErrorReasonLicenseReadOnly));
        public static string ErrorReasonUnknownRoutingTarget => R(nameof(ErrorReasonUnknownRoutingTarget));
        public static string ErrorReasonUnknownTestPrintTarget => R(nameof(ErrorReasonUnknownTestPrintTarget));
        public static string KitchenTableFour => R(nameof(KitchenTableFour));
        public static string LicenseFeatureProductEdit => R(nameof(LicenseFeatureProductEdit));
        public static string LicenseFiscalDeviceLinked => R(nameof(LicenseFiscalDeviceLinked));
        public static string LicenseFiscalDeviceNotFound => R(nameof(LicenseFiscalDeviceNotFound));
        public static string LicenseFiscalLockBanner => R(nameof(LicenseFiscalLockBanner));
        public static string LicenseFiscalPaymentStillRequired => R(nameof(LicenseFiscalPaymentStillRequired));
        public static string LicenseMsgActive => R(nameof(LicenseMsgActive));
        public static string LicenseMsgBlocked => R(nameof(LicenseMsgBlocked));
        public static string LicenseMsgExpired => R(nameof(LicenseMsgExpired));
        public static string LicenseMsgGraceDemo => R(nameof(LicenseMsgGraceDemo));
        public static string LicenseMsgSuspended => R(nameof(LicenseMsgSuspended));
        public static string LicensePaymentDaysFormat => R(nameof(LicensePaymentDaysFormat));
        public static string LicensePaymentExpired => R(nameof(LicensePaymentExpired));
        public static string LicenseSerialCheckHint => R(nameof(LicenseSerialCheckHint));
        public static string MenuNameChickenDonerPlate => R(nameof(MenuNameChickenDonerPlate));
        public static string MenuVariantDemoPlate => R(nameof(MenuVariantDemoPlate));
        public static string ModifierNamePlateExtraBread => R(nameof(ModifierNamePlateExtraBread));
        public static string ModifierNamePlateHalfRice => R(nameof(ModifierNamePlateHalfRice));
        public static string PreviewKindDeliveryTicket => R(nameof(PreviewKindDeliveryTicket));
        public static string PreviewKindKitchenStation => R(nameof(PreviewKindKitchenStation));
        public static string PrinterAlertKindRecovered => R(nameof(PrinterAlertKindRecovered));
        public static string PrinterAlertOfflineStd => R(nameof(PrinterAlertOfflineStd));
        public static string PrinterAlertPrinterUnreachable => R(nameof(PrinterAlertPrinterUnreachable));
        public static string PrinterTrialReceipt => R(nameof(PrinterTrialReceipt));
        public static string ReceiptFooter => R(nameof(ReceiptFooter));
        public static string ReceiptImagePrefix => R(nameof(ReceiptImagePrefix));
        public static string ReceiptImageSuffix => R(nameof(ReceiptImageSuffix));
        public static string ReceiptPerPersonPrefix => R(nameof(ReceiptPerPersonPrefix));
        public static string ReceiptReviewPrefix => R(nameof(ReceiptReviewPrefix));
        public static string ReceiptTitle => R(nameof(ReceiptTitle));
        public static string ReceiptWifiPrefix => R(nameof(ReceiptWifiPrefix));
        public static string SpecialNote => R(nameof(SpecialNote));
        public static string StationKitchenBurger => R(nameof(StationKitchenBurger));
    }

    private static class ApiMessages
    {
        public static string BoL() => nameof(BoL);
        public static string BoM() => nameof(BoM);
        public static string BoN() => nameof(BoN);
        public static string BoP() => nameof(BoP);
        public static string BoQ() => nameof(BoQ);
        public static string Bom() => nameof(Bom);
        public static string Bon() => nameof(Bon);
        public static string Boo() => nameof(Boo);
        public static string Bop() => nameof(Bop);
        public static string InvalidPhone() => R(nameof(InvalidPhone));
        public static string Msg_BlockedCaller_NotFound => R(nameof(Msg_BlockedCaller_NotFound));
        public static string PinInUse(params object?[] args) => string.Format(R(nameof(PinInUse)), args);
        public static string QK() => nameof(QK);
        public static string QT() => nameof(QT);
        public static string ReasonTooLong() => R(nameof(ReasonTooLong));
        public static string ReportDateRange() => R(nameof(ReportDateRange));
        public static string RoleNotFound() => R(nameof(RoleNotFound));
        public static string UserNotFound(params object?[] args) => string.Format(R(nameof(UserNotFound)), args);
        public static string Zc() => nameof(Zc);
        public static string atV() => nameof(atV);
        public static string pX() => nameof(pX);
        public static string ux() => nameof(ux);
    }

    private static class Tr
    {
        public static string T(string key, params object?[] args) => args.Length == 0 ? R(key) : string.Format(R(key), args);
        public static string PoCloudApi_SeatPreOrder_BaskaMasaOnay => R(nameof(PoCloudApi_SeatPreOrder_BaskaMasaOnay));
        public static string PoCloudApi_SeatPreOrder_SecilenMasaDolu => R(nameof(PoCloudApi_SeatPreOrder_SecilenMasaDolu));
        public static string Rez_Duzenle_Cakisma_OlusumMsg => R(nameof(Rez_Duzenle_Cakisma_OlusumMsg));
    }

    private static class Constants_Compliance
    {
        public static string CouponCsv => R(nameof(CouponCsv));
        public static string CouponCsvN => R(nameof(CouponCsvN));
        public static string CouponCsvY => R(nameof(CouponCsvY));
    }

    private static class Constants_ComputerDesktop
    {
        public static string Hyphen => R(nameof(Hyphen));
    }

    private static class Constants_PromotionDesigner
    {
        public static string CartPromoLong => R(nameof(CartPromoLong));
        public static string CopySuffix => R(nameof(CopySuffix));
        public static string CouponAlphabet => R(nameof(CouponAlphabet));
    }

    private static class Constants_Reservation
    {
        public static string Comma => R(nameof(Comma));
        public static string CouponDuplicate => R(nameof(CouponDuplicate));
        public static string CouponDuplicateMsg => R(nameof(CouponDuplicateMsg));
        public static string CouponInactive => R(nameof(CouponInactive));
        public static string CouponInvalid => R(nameof(CouponInvalid));
        public static string CouponSpent => R(nameof(CouponSpent));
        public static string Empty => R(nameof(Empty));
        public static string PromotionReadonly => R(nameof(PromotionReadonly));
        public static string PromotionReadonlyUpd => R(nameof(PromotionReadonlyUpd));
    }

    private static class Constants_StationPerformance
    {
        public static string C => R(nameof(C));
    }

    private static class Constants_Статистика
    {
        public static string Arrow => R(nameof(Arrow));
        public static string BuyXGetY => R(nameof(BuyXGetY));
        public static string BuyXGetYSuffix => R(nameof(BuyXGetYSuffix));
        public static string BuyXPayY => R(nameof(BuyXPayY));
        public static string BuyXPayYSuffix => R(nameof(BuyXPayYSuffix));
        public static string Comma => R(nameof(Comma));
        public static string DiscountSuffix => R(nameof(DiscountSuffix));
        public static string EveryNth => R(nameof(EveryNth));
        public static string FromPart => R(nameof(FromPart));
        public static string Items => R(nameof(Items));
        public static string Minus => R(nameof(Minus));
        public static string MoneyFormat => R(nameof(MoneyFormat));
        public static string NumberFormat => R(nameof(NumberFormat));
        public static string Slash => R(nameof(Slash));
        public static string Space => R(nameof(Space));
        public static string TimeFormat => R(nameof(TimeFormat));
        public static string TimeSeparator => R(nameof(TimeSeparator));
    }

    private static class AdminStrings
    {
        public static string CustomersNotFound => R(nameof(CustomersNotFound));
        public static string CustomersNotFoundBody => R(nameof(CustomersNotFoundBody));
        public static string DemoMediaRelPrefix => R(nameof(DemoMediaRelPrefix));
        public static string DemoMediaRelSuffix => R(nameof(DemoMediaRelSuffix));
        public static string DemoVideoLabel => R(nameof(DemoVideoLabel));
        public static string MenuBoardImageSizeInvalid => R(nameof(MenuBoardImageSizeInvalid));
        public static string MenuBoardMediaBadType => R(nameof(MenuBoardMediaBadType));
        public static string MenuBoardMediaDemoName => R(nameof(MenuBoardMediaDemoName));
        public static string MenuBoardMediaInScene => R(nameof(MenuBoardMediaInScene));
        public static string MenuBoardMediaMissing => R(nameof(MenuBoardMediaMissing));
        public static string MenuBoardMediaTooLarge => R(nameof(MenuBoardMediaTooLarge));
        public static string MenuBoardMediaVideoKind => R(nameof(MenuBoardMediaVideoKind));
        public static string MenuBoardOverrideActiveUntilNeedsPlaylist => R(nameof(MenuBoardOverrideActiveUntilNeedsPlaylist));
        public static string MenuBoardOverridePlaylistMissing => R(nameof(MenuBoardOverridePlaylistMissing));
        public static string MenuBoardOverrideScheduleMissing => R(nameof(MenuBoardOverrideScheduleMissing));
        public static string MenuBoardPlaylistInUse => R(nameof(MenuBoardPlaylistInUse));
        public static string MenuBoardPlaylistUsedByGroup => R(nameof(MenuBoardPlaylistUsedByGroup));
        public static string MenuBoardPlaylistUsedBySchedule => R(nameof(MenuBoardPlaylistUsedBySchedule));
        public static string MenuBoardPlaylistUsedByScreen => R(nameof(MenuBoardPlaylistUsedByScreen));
        public static string MenuBoardRuleDateRangeInvalid => R(nameof(MenuBoardRuleDateRangeInvalid));
        public static string MenuBoardRuleDaysInvalid => R(nameof(MenuBoardRuleDaysInvalid));
        public static string MenuBoardRulePlaylistMissing => R(nameof(MenuBoardRulePlaylistMissing));
        public static string MenuBoardSceneMediaMissing => R(nameof(MenuBoardSceneMediaMissing));
        public static string MenuBoardSceneProductMissing => R(nameof(MenuBoardSceneProductMissing));
        public static string MenuBoardScenesRequired => R(nameof(MenuBoardScenesRequired));
        public static string MenuBoardScheduleUsedByGroup => R(nameof(MenuBoardScheduleUsedByGroup));
        public static string MenuBoardScheduleUsedByScreen => R(nameof(MenuBoardScheduleUsedByScreen));
        public static string MenuBoardUploadFailed => R(nameof(MenuBoardUploadFailed));
        public static string PlaylistDefaultName => R(nameof(PlaylistDefaultName));
        public static string ScheduleDefaultName => R(nameof(ScheduleDefaultName));
        public static string TelemetryOrderInfoUpdated => R(nameof(TelemetryOrderInfoUpdated));
        public static string TvConflictBody => R(nameof(TvConflictBody));
        public static string TvConflictListHeading => R(nameof(TvConflictListHeading));
        public static string TvDeleteGroupListRow => R(nameof(TvDeleteGroupListRow));
    }

    private static class DemoTexts
    {
        public static string LoyaltyMemberUnresolved() => R(nameof(LoyaltyMemberUnresolved));
        public static string PromotionsChangedNote() => R(nameof(PromotionsChangedNote));
        public static string ReasonRequiredCode() => R(nameof(ReasonRequiredCode));
        public static string ReasonRequiredMessage() => R(nameof(ReasonRequiredMessage));
        public static string StaffNotFoundCode() => R(nameof(StaffNotFoundCode));
        public static string StaffNotFoundMessage() => R(nameof(StaffNotFoundMessage));
    }

    private static class Demo
    {
        public static string BillEmpty => R(nameof(BillEmpty));
        public static string BillEmptyMsg => R(nameof(BillEmptyMsg));
        public static string BillLog => R(nameof(BillLog));
        public static string CloseAlreadyClosed => R(nameof(CloseAlreadyClosed));
        public static string CloseAlreadyClosedMsg => R(nameof(CloseAlreadyClosedMsg));
        public static string CloseBalance => R(nameof(CloseBalance));
        public static string CloseBalanceMsg => R(nameof(CloseBalanceMsg));
        public static string CloseFiscalBusyMsg => R(nameof(CloseFiscalBusyMsg));
        public static string CloseFiscalFailed => R(nameof(CloseFiscalFailed));
        public static string CloseLog => R(nameof(CloseLog));
        public static string CloseRetry => R(nameof(CloseRetry));
        public static string Retryable => R(nameof(Retryable));
        public static string SettleLog => R(nameof(SettleLog));
        public static string SplitAmountsTotal => R(nameof(SplitAmountsTotal));
        public static string SplitAmountsTotalMsg => R(nameof(SplitAmountsTotalMsg));
        public static string SplitLineGone => R(nameof(SplitLineGone));
        public static string SplitLineGoneMsg => R(nameof(SplitLineGoneMsg));
        public static string SplitLog => R(nameof(SplitLog));
        public static string SplitPartsInvalid => R(nameof(SplitPartsInvalid));
        public static string SplitPartsInvalidMsg => R(nameof(SplitPartsInvalidMsg));
        public static string WaiterLog => R(nameof(WaiterLog));
        public static string WaiterPickMissing => R(nameof(WaiterPickMissing));
        public static string WaiterPickMissingMsg => R(nameof(WaiterPickMissingMsg));
    }

    private static class BranchConfig
    {
        public static string DemoSalesAgent => R(nameof(DemoSalesAgent));
    }

    private static class DemoCashConstants
    {
        public static string ShopOwnerAccountName => R(nameof(ShopOwnerAccountName));
    }

    private static class DemoConstants
    {
        public static string ExpiredPairingCode => R(nameof(ExpiredPairingCode));
    }

    private static class KitchenRoutingConstants
    {
        public static string StationMain => R(nameof(StationMain));
    }

    private static class HostingLifecycle
    {
        public static string ManualPairingCode => R(nameof(ManualPairingCode));
    }

    private static class DemoPavoConnectionService
    {
        public static string DeviceId => R(nameof(DeviceId));
        public static string Target => R(nameof(Target));
    }

    private static class ConnectionStates
    {
        public static string PersistentFailure => R(nameof(PersistentFailure));
    }

    private static class PersonalSetup
    {
        public static string CutoffPhaseDeferred => R(nameof(CutoffPhaseDeferred));
        public static string CutoffPhaseMature => R(nameof(CutoffPhaseMature));
        public static string CutoffPhaseNote(params object?[] args) => string.Format(R(nameof(CutoffPhaseNote)), args);
    }

    private static class DemoMenuIndex
    {
        public static string CaramelSauce => R(nameof(CaramelSauce));
        public static string CokeA => R(nameof(CokeA));
        public static string ExtraBacon => R(nameof(ExtraBacon));
        public static string FanaCayA => R(nameof(FanaCayA));
        public static string FirinTavukMenu => R(nameof(FirinTavukMenu));
        public static string KaraCayA => R(nameof(KaraCayA));
        public static string KingChickenSet => R(nameof(KingChickenSet));
        public static string PeynirBatonPatates => R(nameof(PeynirBatonPatates));
        public static string Whopper => R(nameof(Whopper));
        public static string ZingerBurger => R(nameof(ZingerBurger));
    }

    private static class DemoMessages
    {
        public static class Localizer
        {
            public static string BulkCategoryNotFound => R(nameof(BulkCategoryNotFound));
            public static string BulkInvalidMode => R(nameof(BulkInvalidMode));
            public static string BulkProductNotFound => R(nameof(BulkProductNotFound));
            public static string BulkStationRequired => R(nameof(BulkStationRequired));
            public static string BulkTaxRateInvalid => R(nameof(BulkTaxRateInvalid));
            public static string BulkTaxRateNotFound => R(nameof(BulkTaxRateNotFound));
            public static string DefaultStations => R(nameof(DefaultStations));
            public static string EmptyText => R(nameof(EmptyText));
            public static string Forbidden => R(nameof(Forbidden));
            public static string GroupDefaultSuffix => R(nameof(GroupDefaultSuffix));
            public static string InvalidRequest => R(nameof(InvalidRequest));
            public static string LocalizationSeparator => R(nameof(LocalizationSeparator));
            public static string ModuleReportingUnlocked => R(nameof(ModuleReportingUnlocked));
            public static string NotFound => R(nameof(NotFound));
            public static string PromoBuy3Pay2 => R(nameof(PromoBuy3Pay2));
            public static string PromoHappyHour => R(nameof(PromoHappyHour));
            public static string PromoKitchenTiers => R(nameof(PromoKitchenTiers));
            public static string PromoSpecificProducts => R(nameof(PromoSpecificProducts));
            public static string PromoThirtyTwoSet => R(nameof(PromoThirtyTwoSet));
            public static string PromotionAmountInvalid => R(nameof(PromotionAmountInvalid));
            public static string PromotionBundleNeedsTwo => R(nameof(PromotionBundleNeedsTwo));
            public static string PromotionChannelRequired => R(nameof(PromotionChannelRequired));
            public static string PromotionForbidden => R(nameof(PromotionForbidden));
            public static string PromotionFreeGiftInvalid => R(nameof(PromotionFreeGiftInvalid));
            public static string PromotionInvalid => R(nameof(PromotionInvalid));
            public static string PromotionInvalidDetail => R(nameof(PromotionInvalidDetail));
            public static string PromotionNameRequired => R(nameof(PromotionNameRequired));
            public static string PromotionNeedsTarget => R(nameof(PromotionNeedsTarget));
            public static string PromotionNotFound => R(nameof(PromotionNotFound));
            public static string PromotionPercentInvalid => R(nameof(PromotionPercentInvalid));
            public static string PromotionTiersRequired => R(nameof(PromotionTiersRequired));
            public static string PromotionXyRatio => R(nameof(PromotionXyRatio));
            public static string RoundingNote => R(nameof(RoundingNote));
        }
    }

    private static class I18n
    {
        public static class Current
        {
            /// <summary>The demo's currency code.</summary>
            public const string Currency = "TRY";
            public static string BasketHintAdd => R(nameof(BasketHintAdd));
            public static string BasketHintDisc => R(nameof(BasketHintDisc));
            public static string BasketHintOrder => R(nameof(BasketHintOrder));
            public static string BasketHintPercent => R(nameof(BasketHintPercent));
            public static string PercentFormat => R(nameof(PercentFormat));
        }
    }

    // ---------- hidden holders: each member returns its own name ----------
    private static class T
    {
        public static class Apps
        {
            public static string BPM => nameof(BPM);
            public static string BPN => nameof(BPN);
            public static string BPm => nameof(BPm);
            public static string Zw => nameof(Zw);
            public static string aCR => nameof(aCR);
            public static string aPC => nameof(aPC);
            public static string aPb => nameof(aPb);
            public static string aPc => nameof(aPc);
            public static string aPd => nameof(aPd);
            public static string atV => nameof(atV);
            public static string xWbpWMlY => nameof(xWbpWMlY);
            public static string TT() => nameof(TT);
            public static string aoy() => nameof(aoy);
        }

        public static class Appf
        {
            public static string Demo_FiscalUnavailable => nameof(Demo_FiscalUnavailable);
        }

        public static class Resources
        {
            public static string QF => nameof(QF);
            public static string aPARj6nvB => nameof(aPARj6nvB);
            public static string aoZ8fmY5L => nameof(aoZ8fmY5L);
            public static string aoz4Txzw => nameof(aoz4Txzw);
            public static string j8qPkKZ9SrtT3Y => nameof(j8qPkKZ9SrtT3Y);
        }
    }

    /// <summary>Hidden texts by number; an entry returns its own number.</summary>
    private static class C
    {
        public static string Get(int id) => id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Hidden texts by key; an entry is its own key.</summary>
    private static string Nls(string key) => key;

    /// <summary>Hidden texts by key, cut by range where they are read; an entry and any cut of it is its own key.</summary>
    private static readonly HiddenTexts API = new();

    private sealed class HiddenTexts
    {
        public HiddenText this[string key] => new(key);
    }

    private readonly struct HiddenText(string key)
    {
        public string this[Range range] => key;

        public override string ToString() => key;
    }

    // Accessors of the gaz block that DemoPosApi.Orders.cs calls without the class name and that the
    // block does not hold.
    private static string BLb() => nameof(BLb);
    private static string BLp() => nameof(BLp);
    private static string BPS() => nameof(BPS);
    private static string BPX() => nameof(BPX);
    private static string BPr() => nameof(BPr);
    private static string BPw() => nameof(BPw);
    private static string aen() => nameof(aen);
    private static string BPR() => nameof(BPR);
    private static string BPT() => nameof(BPT);
    private static string BPU() => nameof(BPU);
    private static string BPV() => nameof(BPV);
    private static string BPW() => nameof(BPW);
    private static string BPs() => nameof(BPs);
    private static string BPt() => nameof(BPt);
    private static string BPu() => nameof(BPu);
    private static string BPv() => nameof(BPv);
    private static string BlE() => nameof(BlE);
    private static string aCO() => nameof(aCO);
    private static string aTY() => nameof(aTY);
    private static string aTy() => nameof(aTy);
    private static string apZ() => nameof(apZ);
    private static string atF() => nameof(atF);
    private static string atG() => nameof(atG);
    private static string atH() => nameof(atH);
    private static string atI() => nameof(atI);
    private static string atJ() => nameof(atJ);
    private static string atf() => nameof(atf);
    private static string atg() => nameof(atg);
    private static string ath() => nameof(ath);
    private static string ati() => nameof(ati);
    private static string auS() => nameof(auS);
    private static string auT() => nameof(auT);
    private static string aur() => nameof(aur);
    private static string aus() => nameof(aus);
}
