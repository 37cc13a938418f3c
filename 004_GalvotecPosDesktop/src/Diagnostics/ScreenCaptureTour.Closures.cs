using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using Galvotec.Pos.Desktop.ViewModels.Reports.Ops;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using CloseIssue = Galvotec.Pos.Desktop.ViewModels.DayCloseIssue;
using CloseIssueKind = Galvotec.Pos.Desktop.ViewModels.DayCloseIssueKind;
using Galvotec.Pos.Contracts.Delivery;
 
namespace Galvotec.Pos.Desktop.Diagnostics;
 
public sealed partial class ScreenCaptureTour
{
    private sealed partial class Lambdas
    {
        internal bool IsNamedMenuCategory(MenuCategoryRow c) { return c.Name == baa.gaz.aTj(); }
        internal bool HasModifierGroups(MenuProductRow p) { return p.Dto.ModifierGroupIds.Count > 0; }
        internal bool IsNamedMenuCategory2(MenuCategoryRow c) { return c.Name == baa.gaz.aTH(); }
        internal bool IsRoundToFive(RoundingChoice r) { return r.Value == 5m; }
        internal bool IsNamedModifierGroup(ModifierGroupDto g) { return g.Name == baa.gaz.auv(); }
        internal bool IsNamedCategoryRow(OptionProductRow r) { return r.IsCategory && r.Name == baa.gaz.aTL(); }
        internal bool HasLoginRole(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole2(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsTourFiscalVendor(FiscalVendorOptionDto v) { return v.Vendor == baa.gaz.iq(); }
        internal IEnumerable<TableTileViewModel> AreaTables(AreaTabViewModel a) { return a.Tables; }
        internal bool IsOccupiedTile(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool HasLoginRole3(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole4(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> AreaTables2(AreaTabViewModel a) { return a.Tables; }
        internal bool HasLoginRole5(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasCount(DenominationCountViewModel c) { return c.Count > 0; }
        /// <summary>
        /// This copies only the denomination and count into the DTO. The predicate just above keeps
        /// only rows whose count is greater than zero.
        /// </summary>
        internal CashCountDto ToCashCount(DenominationCountViewModel c) { return new() { Denomination = c.Denomination, Count = c.Count }; }
        internal IEnumerable<TableDto> AreaDtoTables(AreaDto a) { return a.Tables; }
        internal bool IsNamedTable(TableDto t) { return t.Name == baa.gaz.avL(); }
        internal bool IsAwaitingReceipt(CloseIssue i) { return i.Kind == CloseIssueKind.AwaitingReceipt; }
        internal bool IsFiscalCheckBox(CheckBox b) { return AutomationProperties.GetAutomationId(b) == baa.gaz.BbX(); }
        internal bool HasLoginRole6(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        /// <summary>
        /// Inactive products never match, even when their name contains the search text.
        /// </summary>
        internal bool IsActiveSampleProduct(ProductDto p) { return p.IsActive && p.Name.Contains(baa.gaz.ahP(), StringComparison.OrdinalIgnoreCase); }
        internal bool IsSampleCategory(MenuCategoryRow c) { return c.Name.Contains(baa.gaz.tH(), StringComparison.OrdinalIgnoreCase); }
        internal bool IsSampleProduct(MenuProductRow p) { return p.Name.Contains(baa.gaz.ahP(), StringComparison.OrdinalIgnoreCase); }
        internal bool MatchesLibraryCategoryHint(string c) { return c.Contains(baa.gaz.aVd(), StringComparison.OrdinalIgnoreCase); }
        internal bool IsSuggested(LibraryImageItem i) { return i.IsSuggested; }
        internal IEnumerable<MenuBulkProduct> BulkCategoryProducts(MenuBulkCategory c) { return c.Products; }
        internal string BulkProductName(MenuBulkProduct p) { return p.Name; }
        internal bool HasLoginRole7(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasNoPortions(MenuProductRow p) { return !p.HasPortions; }
        internal bool HasNoPortions2(MenuProductRow p) { return !p.HasPortions; }
        internal bool IsKitchenStation(KeyValueRow s) { return s.Key == baa.gaz.aFS(); }
        /// <summary>
        /// Prefix matching here uses ordinal comparison and is case-sensitive. Other lookups in
        /// this class use culture-aware comparisons that ignore case.
        /// </summary>
        internal bool IsTourStockItem(StockItemDto i) { return i.Name.StartsWith(baa.gaz.Bbx(), StringComparison.Ordinal); }
        internal bool IsKitchenWarehouse(WarehouseDto w) { return w.Kind == WarehouseKind.Kitchen; }
        internal bool IsNamedRecipeProduct(RecipeProductRow p) { return p.Name == baa.gaz.aRH(); }
        internal bool IsStockIn(ViewModels.Inventory.Choice<StockDocumentType> t) { return t.Value == StockDocumentType.StockIn; }
        internal bool IsTourSupplier(SupplierDto s) { return s.Name.StartsWith(baa.gaz.BbY(), StringComparison.Ordinal); }
        internal bool IsTourStockItem2(StockItemDto i) { return i.Name.StartsWith(baa.gaz.aMe(), StringComparison.Ordinal); }
        internal bool IsTourStockItem3(StockItemDto i) { return i.Name.StartsWith(baa.gaz.alU(), StringComparison.Ordinal); }
        internal bool IsKitchenWarehouse2(WarehouseDto w) { return w.Kind == WarehouseKind.Kitchen; }
        internal bool IsTourCountRow(CountRow r) { return r.Name.StartsWith(baa.gaz.ahX(), StringComparison.Ordinal); }
        internal bool IsPastNew(DeliveryOrderDto d) { return d.Status != DeliveryOrderStatus.New; }
        /// <summary>
        /// This filter excludes only Delivery and CallCenter, and every other module passes.
        /// </summary>
        internal bool agvt(LicensedModule m) { return m is not LicensedModule.Delivery and not LicensedModule.CallCenter; }
        internal bool HasLoginRole8(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsReviewDue(BlockedCallerRow i) { return i.ReviewDue; }
        internal bool HasLoginRole9(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole10(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole11(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsPortraitScreen(MenuBoardScreenRow s) { return s.IsPortrait; }
        internal bool IsNamedScreen(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTP(); }
        internal bool IsNamedPlaylist(MenuBoardPlaylistDto p) { return p.Name == baa.gaz.aTi(); }
        internal bool IsNamedPlaylist2(MenuBoardPlaylistDto p) { return p.Name == baa.gaz.aTk(); }
        internal bool IsNamedScreen2(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTn(); }
        internal bool IsNamedBoardOption(BoardOption o) { return o.Name == baa.gaz.BCa(); }
        internal bool IsNamedScreen3(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTn(); }
        internal bool HasLoginRole12(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole13(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole14(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsPersonalTemplate(PromotionTemplateDto t) { return t.Template == PromotionTemplate.Personal; }
        internal bool IsNamedTargetCategory(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aQb(); }
        internal bool IsNamedTargetCategory2(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aTh(); }
        internal bool IsNamedTargetCategory3(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aTI(); }
        internal bool IsBuyGetTemplate(PromotionTemplateDto t) { return t.Template == PromotionTemplate.BuyGet; }
        internal bool IsFreeItemReward(ViewModels.Promotions.Choice<PromotionRewardKind> r) { return r.Value == PromotionRewardKind.FreeItem; }
        internal bool HasLoginRole15(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsNamedStationOption(PrinterPickerOption o) { return o.Station == baa.gaz.aFs(); }
        /// <summary>
        /// This selects orders with an unpaid balance. A fully paid order, or an overpaid one where
        /// PaidAmount is greater than or equal to TotalAmount, is excluded.
        /// </summary>
        internal bool HasUnpaidBalance(OrderSummaryDto o) { return o.TotalAmount > o.PaidAmount; }
        internal decimal TotalAmountOf(OrderSummaryDto o) { return o.TotalAmount; }
        internal bool HasNoProductPortions(ProductDto p) { return p.Portions.Count == 0; }
        /// <summary>
        /// Only a visible viewer that can actually scroll is chosen. A viewer whose content fits
        /// has ScrollableHeight 0 and is skipped.
        /// </summary>
        internal bool IsScrollableViewer(ScrollViewer v) { return v.IsVisible && v.ScrollableHeight > 0; }
        internal bool IsMonthsChip(CashViewChip c) { return c.Choice.Value == CashView.Months; }
        internal bool IsStatementChip(CashViewChip c) { return c.Choice.Value == CashView.Statement; }
        internal bool HasLoginRole16(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> AreaTables3(AreaTabViewModel a) { return a.Tables; }
        internal bool IsOccupiedTile2(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool HasLoginRole17(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> AreaTables4(AreaTabViewModel a) { return a.Tables; }
        internal bool IsOccupiedTile3(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal decimal PriceOf(ProductDto p) { return p.Price; }
        internal bool IsSentLine(OrderLineViewModel l) { return l.IsSent; }
        internal bool IsFavoritesTile(CategoryTileViewModel c) { return c.IsFavorites; }
        internal IEnumerable<ModifierDto> GroupModifiers(ModifierGroupDto g) { return g.Modifiers; }
        /// <summary>
        /// Ingredient modifiers are filtered out, and every other modifier kind is kept.
        /// </summary>
        internal bool IsNotIngredient(ModifierDto m) { return m.Kind != ModifierKind.Ingredient; }
        internal Guid ModifierId(ModifierDto m) { return m.Id; }
        internal int PortionSortOrder(PortionDto p) { return p.SortOrder; }
        internal bool HasLoginRole18(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableDto> AreaDtoTables2(AreaDto a) { return a.Tables; }
        internal bool IsOccupiedTable(TableDto t) { return t.Status == TableStatus.Occupied; }
        internal bool HasLoginRole19(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsHintedRecipeProduct(RecipeProductRow p) { return p.HasRecipe && p.Name.Contains(baa.gaz.ahZ()); }
        internal bool HasRecipe(RecipeProductRow p) { return p.HasRecipe; }
        internal bool IsSellable(StockItemDto i) { return i.Kind == StockItemKind.Sellable; }
        internal bool IsStockIn2(ViewModels.Inventory.Choice<StockDocumentType> t) { return t.Value == StockDocumentType.StockIn; }
        internal bool HasConversions(StockItemDto i) { return i.Conversions.Count > 0; }
        internal bool IsLitre(ViewModels.Inventory.Choice<StockUnit> u) { return u.Value == StockUnit.L; }
        internal bool HasPack(SetupOpeningRow r) { return r.HasPack; }
        /// <summary>
        /// This picks an opening row that has no pack and whose item is measured in kg. It
        /// complements the row that has a pack.
        /// </summary>
        internal bool IsLooseKilogramRow(SetupOpeningRow r) { return !r.HasPack && r.Item.Unit == StockUnit.kg; }
        /// <summary>
        /// This uses a current-culture, case-insensitive match, so the result can differ with the
        /// machine's culture.
        /// </summary>
        internal bool MatchesMenuCategoryHint(MenuCategoryRow c) { return c.Name.Contains(baa.gaz.BCE(), StringComparison.CurrentCultureIgnoreCase); }
        /// <summary>
        /// Key presses are marked handled so they go no further while the tour is capturing, and
        /// stray input cannot change the screen between captures.
        /// </summary>
        internal void BlockKey(object sender, KeyEventArgs e) { e.Handled = true; }
        internal void BlockMouse(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        internal bool HasLoginRole20(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsActiveSession(RemoteSessionRow s) { return s.IsActive; }
        /// <summary>
        /// An expander matches only when its DataContext is a KnownIssue whose Code equals one of
        /// two codes. An expander bound to any other data is skipped.
        /// </summary>
        internal bool IsShownKnownIssue(Expander e) { return e.DataContext is KnownIssue issue && (issue.Code == baa.gaz.aaL() || issue.Code == baa.gaz.aaK()); }
        internal bool IsExpanded(Expander e) { return e.IsExpanded; }
        /// <summary>
        /// This may return null when the expander holds no ScrollViewer, and the following
        /// predicate filters those cases out.
        /// </summary>
        internal ScrollViewer ScrollViewerOf(Expander e) { return FindVisualChild<ScrollViewer>(e); }
        internal bool IsNotNull(ScrollViewer v) { return v != null; }
        internal bool HasLoginRole21(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> AreaTables5(AreaTabViewModel a) { return a.Tables; }
        internal bool IsOccupiedTile4(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool IsSentLine2(OrderLineViewModel l) { return l.IsSent; }
        internal IEnumerable<TableTileViewModel> AreaTables6(AreaTabViewModel a) { return a.Tables; }
        /// <summary>
        /// Only open popups with a FrameworkElement as their child are taken, so they can be
        /// measured and captured. A closed popup, or one with a non-element child, is skipped.
        /// </summary>
        internal bool IsOpenElementPopup(Popup p) { return p.IsOpen && p.Child is FrameworkElement; }
        internal bool IsShifted(ElementAlignment a) { return a.Shift; }
        internal bool IsNotShifted(ElementAlignment a) { return !a.Shift; }
        internal string BoundsScreen(ElementBounds r) { return r.Screen; }
        internal double BoundsY(ElementBounds r) { return r.Y; }
        internal double BoundsX(ElementBounds r) { return r.X; }
        internal string GapScreen(ElementGap g) { return g.Screen; }
        internal bool IsShifted2(ElementAlignment a) { return a.Shift; }
        internal string AlignmentScreen(ElementAlignment a) { return a.Screen; }
        internal bool IsNotShifted2(ElementAlignment a) { return !a.Shift; }
        internal string AlignmentScreen2(ElementAlignment a) { return a.Screen; }
        internal bool IsShifted3(ElementAlignment a) { return a.Shift; }
        internal bool IsNotShifted3(ElementAlignment a) { return !a.Shift; }
        internal bool HasLoginRole22(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool HasLoginRole23(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableDto> AreaDtoTables3(AreaDto a) { return a.Tables; }
        /// <summary>
        /// A table is free only when its status is Available and it has no reservation. An
        /// Available table that carries a reservation is excluded.
        /// </summary>
        internal bool IsFreeTable(TableDto t) { return t.Status == TableStatus.Available && t.Reservation == null; }
        internal bool IsOccupiedTable2(TableDto t) { return t.Status == TableStatus.Occupied; }
        /// <summary>
        /// Only a base recipe with more than one line matches. A recipe tied to a portion, or one
        /// that scales another recipe, is excluded, and so is a single-line recipe.
        /// </summary>
        internal bool IsMultiLineBaseRecipe(RecipeDto r) { return r is { PortionId: null, Lines.Count: > 1, ScaleOfBase: null }; }
        /// <summary>
        /// The viewer is matched by its layout width, 352, with a tolerance of 1 to absorb rounding
        /// in double layout values. A hidden viewer of the same width is skipped.
        /// </summary>
        internal bool IsRecipeScroller(ScrollViewer s) { return s.IsVisible && Math.Abs(s.Width - 352) < 1; }
        internal bool IsSellable2(StockItemDto i) { return i.Kind == StockItemKind.Sellable; }
        internal bool IsIngredient(StockItemDto i) { return i.Kind == StockItemKind.Ingredient; }
        /// <summary>
        /// An area qualifies only if at least three of its tables are free with no reservation. An
        /// area with fewer free tables, or with none at all, is skipped.
        /// </summary>
        internal bool HasThreeFreeTables(FloorAreaRow a) { return a.Dto.Tables.Count(t => t.Status == TableStatus.Available && t.Reservation == null) >= 3; }
        /// <summary>
        /// A row must be idle in the view model and also Available with no reservation in its DTO.
        /// Both checks are needed because either one alone can be true while the other is not.
        /// </summary>
        internal bool IsSpareTable(FloorTableRow t) { return !t.IsBusy && t.Dto.Status == TableStatus.Available && t.Dto.Reservation == null; }
        internal bool IsPromotedProduct(ProductDto p) { return p.Name == baa.gaz.alY(); }
        internal IEnumerable<TableDto> AreaDtoTables4(AreaDto a) { return a.Tables; }
        /// <summary>
        /// This picks an open order whose running total is above 100. A table with no current order
        /// never matches, even if CurrentTotal holds a value.
        /// </summary>
        internal bool HasOrderOver100(TableDto t) { return t.CurrentOrderId != null && t.CurrentTotal > 100m; }
        /// <summary>
        /// This handler, together with the next two, blocks keys, text composition and mouse
        /// buttons. Text composition is handled separately because typed characters arrive through
        /// TextInput even when the key events are consumed.
        /// </summary>
        internal void BlockKey2(object sender, KeyEventArgs e) { e.Handled = true; }
        internal void BlockTextInput(object sender, TextCompositionEventArgs e) { e.Handled = true; }
        internal void BlockMouse2(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        internal bool IsNamedUser(LoginUserDto u) { return u.Name.StartsWith(baa.gaz.BCG(), StringComparison.Ordinal); }
        internal bool HasLoginRole24(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool IsNamedArea(AreaTabViewModel a) { return a.Name == baa.gaz.avC(); }
        internal IEnumerable<TableTileViewModel> AreaTables7(AreaTabViewModel a) { return a.Tables; }
        internal IEnumerable<TableTileViewModel> AreaTables8(AreaTabViewModel a) { return a.Tables; }
        internal bool IsNamedTile(TableTileViewModel x) { return x.Name == baa.gaz.avL(); }
        internal bool IsNamedCategoryTile(CategoryTileViewModel c) { return c.Name == baa.gaz.aTj(); }
        internal bool IsNamedMenuCategory3(MenuCategoryRow c) { return c.Name == baa.gaz.aTj(); }
        /// <summary>
        /// Window message hook for the capture window. It handles only WM_GETMINMAXINFO and returns
        /// 0 for every other message, so the window's normal processing is left alone.
        /// </summary>
        internal nint MinMaxInfoHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WmGetMinMaxInfo = 0x0024;
            if (msg != WmGetMinMaxInfo) return 0;
            // lParam points to the MINMAXINFO the system passes with this message. The struct is
            // read into a managed copy, edited, and written back, because edits to the copy alone
            // would never reach the system.
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // Both limits are set to 8000 by 8000 so that a window sized for a large capture is
            // not clamped to the screen. The system would otherwise cap the window at the
            // desktop's maximum track size.
            mmi.ptMaxSize = new() { x = 8000, y = 8000 };
            mmi.ptMaxTrackSize = new() { x = 8000, y = 8000 };
            // fDeleteOld is false because the block belongs to the system and holds no managed
            // references that would need freeing before the overwrite.
            Marshal.StructureToPtr(mmi, lParam, false);
            // handled stays false so WPF still runs its own processing of the message after the
            // hook. The hook only widens the limits in the shared struct and does not replace the
            // default handling.
            handled = false;
            return 0;
        }
        /// <summary>
        /// This filter excludes Kitchen, Stock and Reports, and every other module passes.
        /// </summary>
        internal bool ahau(LicensedModule m) { return m is not LicensedModule.Kitchen and not LicensedModule.Stock and not LicensedModule.Reports; }
        internal bool IsLotteryTemplate(PromotionTemplateDto t) { return t.Template == PromotionTemplate.Lottery; }
        internal bool IsNamedTargetCategory4(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aQb(); }
        internal bool HasCampaign(QrProductRow p) { return p.HasCampaign; }
        internal IEnumerable<TableDto> AreaDtoTables5(AreaDto a) { return a.Tables; }
        internal bool IsAvailableTable(TableDto t) { return t.Status is TableStatus.Available; }
        internal bool IsPromotedProduct2(ProductDto p) { return p.Name == baa.gaz.alY(); }
        internal bool IsHintedSuggestion(SuggestionRow r) { return r.Name.Contains(baa.gaz.aUs(), StringComparison.CurrentCultureIgnoreCase); }
        internal bool IsTourStockItem4(StockItemDto i) { return i.Name.StartsWith(baa.gaz.aMF(), StringComparison.CurrentCultureIgnoreCase); }
    }

    private sealed class KitchenPrinterClosure
    {
        public KeyValueRow kitchen;
        /// <summary>
        /// The printer is matched by the name stored in the kitchen setting. kitchen must be
        /// assigned before this predicate runs.
        /// </summary>
        internal bool IsKitchenPrinter(PrinterEditModel p) { return p.Name == kitchen.Value; }
    }
    private sealed partial class StockCountClosure
    {
        public StockCountSection count;
    }
}
