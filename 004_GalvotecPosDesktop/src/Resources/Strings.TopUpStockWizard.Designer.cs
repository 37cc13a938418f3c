namespace Galvotec.Pos.Desktop.Resources {
    public partial class Strings {

        public static string TopUp_Reprint {
            get {
                return ResourceManager.GetString("TopUp_Reprint", resourceCulture);
            }
        }
        public static string TopUp_Reprinted {
            get {
                return ResourceManager.GetString("TopUp_Reprinted", resourceCulture);
            }
        }
        public static string TopUp_NewOne {
            get {
                return ResourceManager.GetString("TopUp_NewOne", resourceCulture);
            }
        }
        public static string TopUp_ColReceipt {
            get {
                return ResourceManager.GetString("TopUp_ColReceipt", resourceCulture);
            }
        }
        public static string TopUp_ColTime {
            get {
                return ResourceManager.GetString("TopUp_ColTime", resourceCulture);
            }
        }
        public static string TopUp_ColMember {
            get {
                return ResourceManager.GetString("TopUp_ColMember", resourceCulture);
            }
        }
        public static string TopUp_ColAmount {
            get {
                return ResourceManager.GetString("TopUp_ColAmount", resourceCulture);
            }
        }
        public static string TopUp_ColMethod {
            get {
                return ResourceManager.GetString("TopUp_ColMethod", resourceCulture);
            }
        }
        public static string TopUp_ColStatus {
            get {
                return ResourceManager.GetString("TopUp_ColStatus", resourceCulture);
            }
        }
        public static string TopUp_ColCashier {
            get {
                return ResourceManager.GetString("TopUp_ColCashier", resourceCulture);
            }
        }
        public static string TopUp_StatusCompleted {
            get {
                return ResourceManager.GetString("TopUp_StatusCompleted", resourceCulture);
            }
        }
        public static string TopUp_StatusVoided {
            get {
                return ResourceManager.GetString("TopUp_StatusVoided", resourceCulture);
            }
        }
        public static string TopUp_StatusUncertain {
            get {
                return ResourceManager.GetString("TopUp_StatusUncertain", resourceCulture);
            }
        }
        public static string TopUp_StatusFailed {
            get {
                return ResourceManager.GetString("TopUp_StatusFailed", resourceCulture);
            }
        }
        public static string TopUp_ListEmpty {
            get {
                return ResourceManager.GetString("TopUp_ListEmpty", resourceCulture);
            }
        }
        public static string TopUp_ShowFailed {
            get {
                return ResourceManager.GetString("TopUp_ShowFailed", resourceCulture);
            }
        }
        public static string TopUp_Void {
            get {
                return ResourceManager.GetString("TopUp_Void", resourceCulture);
            }
        }
        public static string TopUp_Abandon {
            get {
                return ResourceManager.GetString("TopUp_Abandon", resourceCulture);
            }
        }
        public static string TopUp_VoidReasonTitle {
            get {
                return ResourceManager.GetString("TopUp_VoidReasonTitle", resourceCulture);
            }
        }
        public static string TopUp_VoidReasonWrongAmount {
            get {
                return ResourceManager.GetString("TopUp_VoidReasonWrongAmount", resourceCulture);
            }
        }
        public static string TopUp_VoidReasonWrongMember {
            get {
                return ResourceManager.GetString("TopUp_VoidReasonWrongMember", resourceCulture);
            }
        }
        public static string TopUp_VoidAction {
            get {
                return ResourceManager.GetString("TopUp_VoidAction", resourceCulture);
            }
        }
        public static string TopUp_ReasonShort {
            get {
                return ResourceManager.GetString("TopUp_ReasonShort", resourceCulture);
            }
        }
        public static string TopUp_VoidCloudPinHint {
            get {
                return ResourceManager.GetString("TopUp_VoidCloudPinHint", resourceCulture);
            }
        }
        public static string TopUp_Voided {
            get {
                return ResourceManager.GetString("TopUp_Voided", resourceCulture);
            }
        }
        public static string TopUp_VoidedCash {
            get {
                return ResourceManager.GetString("TopUp_VoidedCash", resourceCulture);
            }
        }
        public static string TopUp_AbandonConfirm {
            get {
                return ResourceManager.GetString("TopUp_AbandonConfirm", resourceCulture);
            }
        }
        public static string TopUp_AbandonConfirmOk {
            get {
                return ResourceManager.GetString("TopUp_AbandonConfirmOk", resourceCulture);
            }
        }
        public static string TopUp_AbandonReasonTitle {
            get {
                return ResourceManager.GetString("TopUp_AbandonReasonTitle", resourceCulture);
            }
        }
        public static string TopUp_AbandonReasonVerified {
            get {
                return ResourceManager.GetString("TopUp_AbandonReasonVerified", resourceCulture);
            }
        }
        public static string TopUp_AbandonReasonRefunded {
            get {
                return ResourceManager.GetString("TopUp_AbandonReasonRefunded", resourceCulture);
            }
        }
        public static string TopUp_AbandonAction {
            get {
                return ResourceManager.GetString("TopUp_AbandonAction", resourceCulture);
            }
        }
        public static string TopUp_Abandoned {
            get {
                return ResourceManager.GetString("TopUp_Abandoned", resourceCulture);
            }
        }
        public static string TopUp_UncertainBanner {
            get {
                return ResourceManager.GetString("TopUp_UncertainBanner", resourceCulture);
            }
        }
        public static string TopUp_VoidWindowNote {
            get {
                return ResourceManager.GetString("TopUp_VoidWindowNote", resourceCulture);
            }
        }
        public static string TopUp_ReconTitle {
            get {
                return ResourceManager.GetString("TopUp_ReconTitle", resourceCulture);
            }
        }
        public static string TopUp_ReconLocal {
            get {
                return ResourceManager.GetString("TopUp_ReconLocal", resourceCulture);
            }
        }
        public static string TopUp_ReconCloud {
            get {
                return ResourceManager.GetString("TopUp_ReconCloud", resourceCulture);
            }
        }
        public static string TopUp_ReconCount {
            get {
                return ResourceManager.GetString("TopUp_ReconCount", resourceCulture);
            }
        }
        public static string TopUp_ReconNetCash {
            get {
                return ResourceManager.GetString("TopUp_ReconNetCash", resourceCulture);
            }
        }
        public static string TopUp_ReconNetCard {
            get {
                return ResourceManager.GetString("TopUp_ReconNetCard", resourceCulture);
            }
        }
        public static string TopUp_ReconVoids {
            get {
                return ResourceManager.GetString("TopUp_ReconVoids", resourceCulture);
            }
        }
        public static string TopUp_ReconMatch {
            get {
                return ResourceManager.GetString("TopUp_ReconMatch", resourceCulture);
            }
        }
        public static string TopUp_ReconMismatch {
            get {
                return ResourceManager.GetString("TopUp_ReconMismatch", resourceCulture);
            }
        }
        public static string TopUp_ReconUnavailable {
            get {
                return ResourceManager.GetString("TopUp_ReconUnavailable", resourceCulture);
            }
        }
        public static string Rpt_TopUps {
            get {
                return ResourceManager.GetString("Rpt_TopUps", resourceCulture);
            }
        }
        public static string Rpt_TopUpNote {
            get {
                return ResourceManager.GetString("Rpt_TopUpNote", resourceCulture);
            }
        }
        public static string Rpt_TopUpCount {
            get {
                return ResourceManager.GetString("Rpt_TopUpCount", resourceCulture);
            }
        }
        public static string Rpt_TopUpCash {
            get {
                return ResourceManager.GetString("Rpt_TopUpCash", resourceCulture);
            }
        }
        public static string Rpt_TopUpCard {
            get {
                return ResourceManager.GetString("Rpt_TopUpCard", resourceCulture);
            }
        }
        public static string Rpt_TopUpVoided {
            get {
                return ResourceManager.GetString("Rpt_TopUpVoided", resourceCulture);
            }
        }
        public static string Rpt_TopUpNetCash {
            get {
                return ResourceManager.GetString("Rpt_TopUpNetCash", resourceCulture);
            }
        }
        public static string Rpt_TopUpNetCard {
            get {
                return ResourceManager.GetString("Rpt_TopUpNetCard", resourceCulture);
            }
        }
        public static string Rpt_TopUpUnresolved {
            get {
                return ResourceManager.GetString("Rpt_TopUpUnresolved", resourceCulture);
            }
        }
        public static string Rpt_TopUpOpenCash {
            get {
                return ResourceManager.GetString("Rpt_TopUpOpenCash", resourceCulture);
            }
        }
        public static string Eod_TopUpOpen {
            get {
                return ResourceManager.GetString("Eod_TopUpOpen", resourceCulture);
            }
        }
        public static string Cash_XTopUp {
            get {
                return ResourceManager.GetString("Cash_XTopUp", resourceCulture);
            }
        }
        public static string Loy_TopUpRejected {
            get {
                return ResourceManager.GetString("Loy_TopUpRejected", resourceCulture);
            }
        }
        public static string Loy_TopUpRejectedGeneric {
            get {
                return ResourceManager.GetString("Loy_TopUpRejectedGeneric", resourceCulture);
            }
        }
        public static string Loy_TopUpApprovalRequired {
            get {
                return ResourceManager.GetString("Loy_TopUpApprovalRequired", resourceCulture);
            }
        }
        public static string Loy_ManagerPinInvalid {
            get {
                return ResourceManager.GetString("Loy_ManagerPinInvalid", resourceCulture);
            }
        }
        public static string Loy_TopUpDisabled {
            get {
                return ResourceManager.GetString("Loy_TopUpDisabled", resourceCulture);
            }
        }
        public static string Loy_TopUpUnresolved {
            get {
                return ResourceManager.GetString("Loy_TopUpUnresolved", resourceCulture);
            }
        }
        public static string Loy_TopUpNotVoidable {
            get {
                return ResourceManager.GetString("Loy_TopUpNotVoidable", resourceCulture);
            }
        }
        public static string TopUp_LocalApprovalAgain {
            get {
                return ResourceManager.GetString("TopUp_LocalApprovalAgain", resourceCulture);
            }
        }
        public static string TopUp_VoidDone {
            get {
                return ResourceManager.GetString("TopUp_VoidDone", resourceCulture);
            }
        }
        public static string Stk_MenuSection {
            get {
                return ResourceManager.GetString("Stk_MenuSection", resourceCulture);
            }
        }
        public static string Stk_MenuHint {
            get {
                return ResourceManager.GetString("Stk_MenuHint", resourceCulture);
            }
        }
        public static string Stk_MenuActionNone {
            get {
                return ResourceManager.GetString("Stk_MenuActionNone", resourceCulture);
            }
        }
        public static string Stk_MenuActionKeep {
            get {
                return ResourceManager.GetString("Stk_MenuActionKeep", resourceCulture);
            }
        }
        public static string Stk_MenuActionExisting {
            get {
                return ResourceManager.GetString("Stk_MenuActionExisting", resourceCulture);
            }
        }
        public static string Stk_MenuActionOther {
            get {
                return ResourceManager.GetString("Stk_MenuActionOther", resourceCulture);
            }
        }
        public static string Stk_MenuActionNew {
            get {
                return ResourceManager.GetString("Stk_MenuActionNew", resourceCulture);
            }
        }
        public static string Stk_MenuActionUnlink {
            get {
                return ResourceManager.GetString("Stk_MenuActionUnlink", resourceCulture);
            }
        }
        public static string Stk_MenuLinkedTo {
            get {
                return ResourceManager.GetString("Stk_MenuLinkedTo", resourceCulture);
            }
        }
        public static string Stk_MenuProductSearch {
            get {
                return ResourceManager.GetString("Stk_MenuProductSearch", resourceCulture);
            }
        }
        public static string Stk_MenuNewName {
            get {
                return ResourceManager.GetString("Stk_MenuNewName", resourceCulture);
            }
        }
        public static string Stk_MenuNewCategory {
            get {
                return ResourceManager.GetString("Stk_MenuNewCategory", resourceCulture);
            }
        }
        public static string Stk_MenuNewPrice {
            get {
                return ResourceManager.GetString("Stk_MenuNewPrice", resourceCulture);
            }
        }
        public static string Stk_MenuPhotoLater {
            get {
                return ResourceManager.GetString("Stk_MenuPhotoLater", resourceCulture);
            }
        }
        public static string Stk_MenuProductRequired {
            get {
                return ResourceManager.GetString("Stk_MenuProductRequired", resourceCulture);
            }
        }
        public static string Stk_MenuCategoryRequired {
            get {
                return ResourceManager.GetString("Stk_MenuCategoryRequired", resourceCulture);
            }
        }
        public static string Stk_MenuPriceInvalid {
            get {
                return ResourceManager.GetString("Stk_MenuPriceInvalid", resourceCulture);
            }
        }
        public static string Stk_MenuRecipeExistsTitle {
            get {
                return ResourceManager.GetString("Stk_MenuRecipeExistsTitle", resourceCulture);
            }
        }
        public static string Stk_MenuRecipeExistsText {
            get {
                return ResourceManager.GetString("Stk_MenuRecipeExistsText", resourceCulture);
            }
        }
        public static string Stk_MenuReplace {
            get {
                return ResourceManager.GetString("Stk_MenuReplace", resourceCulture);
            }
        }
        public static string Stk_MenuKeepRecipe {
            get {
                return ResourceManager.GetString("Stk_MenuKeepRecipe", resourceCulture);
            }
        }
        public static string Stk_MenuNotLinked {
            get {
                return ResourceManager.GetString("Stk_MenuNotLinked", resourceCulture);
            }
        }
        public static string Stk_MenuLinked {
            get {
                return ResourceManager.GetString("Stk_MenuLinked", resourceCulture);
            }
        }
        public static string Stk_MenuCreated {
            get {
                return ResourceManager.GetString("Stk_MenuCreated", resourceCulture);
            }
        }
        public static string Stk_MenuUnlinked {
            get {
                return ResourceManager.GetString("Stk_MenuUnlinked", resourceCulture);
            }
        }
        public static string Stk_KindLinked {
            get {
                return ResourceManager.GetString("Stk_KindLinked", resourceCulture);
            }
        }
        public static string Stk_PackSize {
            get {
                return ResourceManager.GetString("Stk_PackSize", resourceCulture);
            }
        }
        public static string Stk_PackSizeTip {
            get {
                return ResourceManager.GetString("Stk_PackSizeTip", resourceCulture);
            }
        }
        public static string Stk_PackSizeInvalid {
            get {
                return ResourceManager.GetString("Stk_PackSizeInvalid", resourceCulture);
            }
        }
        public static string Stk_DefaultPurchaseUnit {
            get {
                return ResourceManager.GetString("Stk_DefaultPurchaseUnit", resourceCulture);
            }
        }
        public static string Stk_PurchaseUnitStock {
            get {
                return ResourceManager.GetString("Stk_PurchaseUnitStock", resourceCulture);
            }
        }
        public static string Wiz_Title {
            get {
                return ResourceManager.GetString("Wiz_Title", resourceCulture);
            }
        }
        public static string Wiz_Button {
            get {
                return ResourceManager.GetString("Wiz_Button", resourceCulture);
            }
        }
        public static string Wiz_BannerText {
            get {
                return ResourceManager.GetString("Wiz_BannerText", resourceCulture);
            }
        }
        public static string Wiz_BannerStart {
            get {
                return ResourceManager.GetString("Wiz_BannerStart", resourceCulture);
            }
        }
        public static string Wiz_Step1 {
            get {
                return ResourceManager.GetString("Wiz_Step1", resourceCulture);
            }
        }
        public static string Wiz_Step2 {
            get {
                return ResourceManager.GetString("Wiz_Step2", resourceCulture);
            }
        }
        public static string Wiz_Step3 {
            get {
                return ResourceManager.GetString("Wiz_Step3", resourceCulture);
            }
        }
        public static string Wiz_Step1Hint {
            get {
                return ResourceManager.GetString("Wiz_Step1Hint", resourceCulture);
            }
        }
        public static string Wiz_Step2Hint {
            get {
                return ResourceManager.GetString("Wiz_Step2Hint", resourceCulture);
            }
        }
        public static string Wiz_Step3Hint {
            get {
                return ResourceManager.GetString("Wiz_Step3Hint", resourceCulture);
            }
        }
        public static string Wiz_ColResale {
            get {
                return ResourceManager.GetString("Wiz_ColResale", resourceCulture);
            }
        }
        public static string Wiz_ColProduct {
            get {
                return ResourceManager.GetString("Wiz_ColProduct", resourceCulture);
            }
        }
        public static string Wiz_ColCategory {
            get {
                return ResourceManager.GetString("Wiz_ColCategory", resourceCulture);
            }
        }
        public static string Wiz_ColPack {
            get {
                return ResourceManager.GetString("Wiz_ColPack", resourceCulture);
            }
        }
        public static string Wiz_PackTip {
            get {
                return ResourceManager.GetString("Wiz_PackTip", resourceCulture);
            }
        }
        public static string Wiz_LockedLinked {
            get {
                return ResourceManager.GetString("Wiz_LockedLinked", resourceCulture);
            }
        }
        public static string Wiz_LockedRecipe {
            get {
                return ResourceManager.GetString("Wiz_LockedRecipe", resourceCulture);
            }
        }
        public static string Wiz_Apply1 {
            get {
                return ResourceManager.GetString("Wiz_Apply1", resourceCulture);
            }
        }
        public static string Wiz_Apply2 {
            get {
                return ResourceManager.GetString("Wiz_Apply2", resourceCulture);
            }
        }
        public static string Wiz_Apply3 {
            get {
                return ResourceManager.GetString("Wiz_Apply3", resourceCulture);
            }
        }
        public static string Wiz_Skip {
            get {
                return ResourceManager.GetString("Wiz_Skip", resourceCulture);
            }
        }
        public static string Wiz_Back {
            get {
                return ResourceManager.GetString("Wiz_Back", resourceCulture);
            }
        }
        public static string Wiz_Close {
            get {
                return ResourceManager.GetString("Wiz_Close", resourceCulture);
            }
        }
        public static string Wiz_Step1Result {
            get {
                return ResourceManager.GetString("Wiz_Step1Result", resourceCulture);
            }
        }
        public static string Wiz_Step2Result {
            get {
                return ResourceManager.GetString("Wiz_Step2Result", resourceCulture);
            }
        }
        public static string Wiz_Step3Result {
            get {
                return ResourceManager.GetString("Wiz_Step3Result", resourceCulture);
            }
        }
        public static string Wiz_NothingMarked {
            get {
                return ResourceManager.GetString("Wiz_NothingMarked", resourceCulture);
            }
        }
        public static string Wiz_NothingToCount {
            get {
                return ResourceManager.GetString("Wiz_NothingToCount", resourceCulture);
            }
        }
        public static string Wiz_TemplateOf {
            get {
                return ResourceManager.GetString("Wiz_TemplateOf", resourceCulture);
            }
        }
        public static string Wiz_Estimate {
            get {
                return ResourceManager.GetString("Wiz_Estimate", resourceCulture);
            }
        }
        public static string Wiz_NoSuggestions {
            get {
                return ResourceManager.GetString("Wiz_NoSuggestions", resourceCulture);
            }
        }
        public static string Wiz_Unmatched {
            get {
                return ResourceManager.GetString("Wiz_Unmatched", resourceCulture);
            }
        }
        public static string Wiz_ColInclude {
            get {
                return ResourceManager.GetString("Wiz_ColInclude", resourceCulture);
            }
        }
        public static string Wiz_ColIngredient {
            get {
                return ResourceManager.GetString("Wiz_ColIngredient", resourceCulture);
            }
        }
        public static string Wiz_ColQuantity {
            get {
                return ResourceManager.GetString("Wiz_ColQuantity", resourceCulture);
            }
        }
        public static string Wiz_ColUnit {
            get {
                return ResourceManager.GetString("Wiz_ColUnit", resourceCulture);
            }
        }
        public static string Wiz_ColWaste {
            get {
                return ResourceManager.GetString("Wiz_ColWaste", resourceCulture);
            }
        }
        public static string Wiz_ColUnitCost {
            get {
                return ResourceManager.GetString("Wiz_ColUnitCost", resourceCulture);
            }
        }
        public static string Wiz_ColOnHand {
            get {
                return ResourceManager.GetString("Wiz_ColOnHand", resourceCulture);
            }
        }
        public static string Wiz_PackInvalid {
            get {
                return ResourceManager.GetString("Wiz_PackInvalid", resourceCulture);
            }
        }
        public static string Wiz_LineInvalid {
            get {
                return ResourceManager.GetString("Wiz_LineInvalid", resourceCulture);
            }
        }
        public static string Wiz_QtyInvalid {
            get {
                return ResourceManager.GetString("Wiz_QtyInvalid", resourceCulture);
            }
        }
        public static string Wiz_CostRequired {
            get {
                return ResourceManager.GetString("Wiz_CostRequired", resourceCulture);
            }
        }
        public static string Wiz_OpeningNote {
            get {
                return ResourceManager.GetString("Wiz_OpeningNote", resourceCulture);
            }
        }
        public static string Wiz_DoneTitle {
            get {
                return ResourceManager.GetString("Wiz_DoneTitle", resourceCulture);
            }
        }
        public static string Wiz_DoneText {
            get {
                return ResourceManager.GetString("Wiz_DoneText", resourceCulture);
            }
        }
        public static string Floor_PersonUnit {
            get {
                return ResourceManager.GetString("Floor_PersonUnit", resourceCulture);
            }
        }
        public static string Floor_ReservationLabel {
            get {
                return ResourceManager.GetString("Floor_ReservationLabel", resourceCulture);
            }
        }
        public static string Floor_TakeawayHeader {
            get {
                return ResourceManager.GetString("Floor_TakeawayHeader", resourceCulture);
            }
        }
        public static string Floor_OpenChecksHeader {
            get {
                return ResourceManager.GetString("Floor_OpenChecksHeader", resourceCulture);
            }
        }
        public static string Pay_SplitHeader {
            get {
                return ResourceManager.GetString("Pay_SplitHeader", resourceCulture);
            }
        }
        public static string Pay_QuickCashHeader {
            get {
                return ResourceManager.GetString("Pay_QuickCashHeader", resourceCulture);
            }
        }
        public static string Pay_AddBanknote {
            get {
                return ResourceManager.GetString("Pay_AddBanknote", resourceCulture);
            }
        }
    }
}
