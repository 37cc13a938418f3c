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
    private sealed partial class fwz
    {
        internal bool agty(MenuCategoryRow c) { return c.Name == baa.gaz.aTj(); }
        internal bool agtz(MenuProductRow p) { return p.Dto.ModifierGroupIds.Count > 0; }
        internal bool agua(MenuCategoryRow c) { return c.Name == baa.gaz.aTH(); }
        internal bool agub(RoundingChoice r) { return r.Value == 5m; }
        internal bool aguc(ModifierGroupDto g) { return g.Name == baa.gaz.auv(); }
        internal bool agud(OptionProductRow r) { return r.IsCategory && r.Name == baa.gaz.aTL(); }
        internal bool ague(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agug(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool aguh(FiscalVendorOptionDto v) { return v.Vendor == baa.gaz.iq(); }
        internal IEnumerable<TableTileViewModel> agui(AreaTabViewModel a) { return a.Tables; }
        internal bool aguj(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool agul(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agum(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> agun(AreaTabViewModel a) { return a.Tables; }
        internal bool aguq(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agur(DenominationCountViewModel c) { return c.Count > 0; }
        /// <summary>
        /// This copies only the denomination and count into the DTO. The predicate just above keeps
        /// only rows whose count is greater than zero.
        /// </summary>
        internal CashCountDto agus(DenominationCountViewModel c) { return new() { Denomination = c.Denomination, Count = c.Count }; }
        internal IEnumerable<TableDto> agut(AreaDto a) { return a.Tables; }
        internal bool aguu(TableDto t) { return t.Name == baa.gaz.avL(); }
        internal bool aguv(CloseIssue i) { return i.Kind == CloseIssueKind.AwaitingReceipt; }
        internal bool aguw(CheckBox b) { return AutomationProperties.GetAutomationId(b) == baa.gaz.BbX(); }
        internal bool agux(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        /// <summary>
        /// Inactive products never match, even when their name contains the search text.
        /// </summary>
        internal bool aguy(ProductDto p) { return p.IsActive && p.Name.Contains(baa.gaz.ahP(), StringComparison.OrdinalIgnoreCase); }
        internal bool aguz(MenuCategoryRow c) { return c.Name.Contains(baa.gaz.tH(), StringComparison.OrdinalIgnoreCase); }
        internal bool agva(MenuProductRow p) { return p.Name.Contains(baa.gaz.ahP(), StringComparison.OrdinalIgnoreCase); }
        internal bool agvb(string c) { return c.Contains(baa.gaz.aVd(), StringComparison.OrdinalIgnoreCase); }
        internal bool agvc(LibraryImageItem i) { return i.IsSuggested; }
        internal IEnumerable<MenuBulkProduct> agvd(MenuBulkCategory c) { return c.Products; }
        internal string agve(MenuBulkProduct p) { return p.Name; }
        internal bool agvf(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agvg(MenuProductRow p) { return !p.HasPortions; }
        internal bool agvh(MenuProductRow p) { return !p.HasPortions; }
        internal bool agvi(KeyValueRow s) { return s.Key == baa.gaz.aFS(); }
        /// <summary>
        /// Prefix matching here uses ordinal comparison and is case-sensitive. Other lookups in
        /// this class use culture-aware comparisons that ignore case.
        /// </summary>
        internal bool agvj(StockItemDto i) { return i.Name.StartsWith(baa.gaz.Bbx(), StringComparison.Ordinal); }
        internal bool agvk(WarehouseDto w) { return w.Kind == WarehouseKind.Kitchen; }
        internal bool agvl(RecipeProductRow p) { return p.Name == baa.gaz.aRH(); }
        internal bool agvm(ViewModels.Inventory.Choice<StockDocumentType> t) { return t.Value == StockDocumentType.StockIn; }
        internal bool agvn(SupplierDto s) { return s.Name.StartsWith(baa.gaz.BbY(), StringComparison.Ordinal); }
        internal bool agvo(StockItemDto i) { return i.Name.StartsWith(baa.gaz.aMe(), StringComparison.Ordinal); }
        internal bool agvp(StockItemDto i) { return i.Name.StartsWith(baa.gaz.alU(), StringComparison.Ordinal); }
        internal bool agvq(WarehouseDto w) { return w.Kind == WarehouseKind.Kitchen; }
        internal bool agvr(CountRow r) { return r.Name.StartsWith(baa.gaz.ahX(), StringComparison.Ordinal); }
        internal bool agvs(DeliveryOrderDto d) { return d.Status != DeliveryOrderStatus.New; }
        /// <summary>
        /// This filter excludes only Delivery and CallCenter, and every other module passes.
        /// </summary>
        internal bool agvt(LicensedModule m) { return m is not LicensedModule.Delivery and not LicensedModule.CallCenter; }
        internal bool agvu(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agvv(BlockedCallerRow i) { return i.ReviewDue; }
        internal bool agvx(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agvz(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwc(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwd(MenuBoardScreenRow s) { return s.IsPortrait; }
        internal bool agwe(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTP(); }
        internal bool agwf(MenuBoardPlaylistDto p) { return p.Name == baa.gaz.aTi(); }
        internal bool agwg(MenuBoardPlaylistDto p) { return p.Name == baa.gaz.aTk(); }
        internal bool agwh(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTn(); }
        internal bool agwi(BoardOption o) { return o.Name == baa.gaz.BCa(); }
        internal bool agwj(MenuBoardScreenRow s) { return s.Name == baa.gaz.aTn(); }
        internal bool agwl(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwn(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwp(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwq(PromotionTemplateDto t) { return t.Template == PromotionTemplate.Personal; }
        internal bool agwr(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aQb(); }
        internal bool agws(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aTh(); }
        internal bool agwt(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aTI(); }
        internal bool agwu(PromotionTemplateDto t) { return t.Template == PromotionTemplate.BuyGet; }
        internal bool agwv(ViewModels.Promotions.Choice<PromotionRewardKind> r) { return r.Value == PromotionRewardKind.FreeItem; }
        internal bool agww(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agwx(PrinterPickerOption o) { return o.Station == baa.gaz.aFs(); }
        /// <summary>
        /// This selects orders with an unpaid balance. A fully paid order, or an overpaid one where
        /// PaidAmount is greater than or equal to TotalAmount, is excluded.
        /// </summary>
        internal bool agwy(OrderSummaryDto o) { return o.TotalAmount > o.PaidAmount; }
        internal decimal agwz(OrderSummaryDto o) { return o.TotalAmount; }
        internal bool agxa(ProductDto p) { return p.Portions.Count == 0; }
        /// <summary>
        /// Only a visible viewer that can actually scroll is chosen. A viewer whose content fits
        /// has ScrollableHeight 0 and is skipped.
        /// </summary>
        internal bool agxc(ScrollViewer v) { return v.IsVisible && v.ScrollableHeight > 0; }
        internal bool agxe(CashViewChip c) { return c.Choice.Value == CashView.Months; }
        internal bool agxf(CashViewChip c) { return c.Choice.Value == CashView.Statement; }
        internal bool agxg(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> agxh(AreaTabViewModel a) { return a.Tables; }
        internal bool agxi(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool agxk(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> agxl(AreaTabViewModel a) { return a.Tables; }
        internal bool agxm(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal decimal agxn(ProductDto p) { return p.Price; }
        internal bool agxo(OrderLineViewModel l) { return l.IsSent; }
        internal bool agxp(CategoryTileViewModel c) { return c.IsFavorites; }
        internal IEnumerable<ModifierDto> agxq(ModifierGroupDto g) { return g.Modifiers; }
        /// <summary>
        /// Ingredient modifiers are filtered out, and every other modifier kind is kept.
        /// </summary>
        internal bool agxr(ModifierDto m) { return m.Kind != ModifierKind.Ingredient; }
        internal Guid agxs(ModifierDto m) { return m.Id; }
        internal int agxt(PortionDto p) { return p.SortOrder; }
        internal bool agxw(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableDto> agxx(AreaDto a) { return a.Tables; }
        internal bool agxy(TableDto t) { return t.Status == TableStatus.Occupied; }
        internal bool agya(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agyb(RecipeProductRow p) { return p.HasRecipe && p.Name.Contains(baa.gaz.ahZ()); }
        internal bool agyc(RecipeProductRow p) { return p.HasRecipe; }
        internal bool agyd(StockItemDto i) { return i.Kind == StockItemKind.Sellable; }
        internal bool agye(ViewModels.Inventory.Choice<StockDocumentType> t) { return t.Value == StockDocumentType.StockIn; }
        internal bool agyf(StockItemDto i) { return i.Conversions.Count > 0; }
        internal bool agyg(ViewModels.Inventory.Choice<StockUnit> u) { return u.Value == StockUnit.L; }
        internal bool agyh(SetupOpeningRow r) { return r.HasPack; }
        /// <summary>
        /// This picks an opening row that has no pack and whose item is measured in kg. It
        /// complements the row that has a pack.
        /// </summary>
        internal bool agyi(SetupOpeningRow r) { return !r.HasPack && r.Item.Unit == StockUnit.kg; }
        /// <summary>
        /// This uses a current-culture, case-insensitive match, so the result can differ with the
        /// machine's culture.
        /// </summary>
        internal bool agyj(MenuCategoryRow c) { return c.Name.Contains(baa.gaz.BCE(), StringComparison.CurrentCultureIgnoreCase); }
        /// <summary>
        /// Key presses are marked handled so they go no further while the tour is capturing, and
        /// stray input cannot change the screen between captures.
        /// </summary>
        internal void agyl(object z, KeyEventArgs e) { e.Handled = true; }
        internal void agym(object z, MouseButtonEventArgs e) { e.Handled = true; }
        internal bool agyn(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agyo(RemoteSessionRow s) { return s.IsActive; }
        /// <summary>
        /// An expander matches only when its DataContext is a KnownIssue whose Code equals one of
        /// two codes. An expander bound to any other data is skipped.
        /// </summary>
        internal bool agyp(Expander e) { return e.DataContext is KnownIssue issue && (issue.Code == baa.gaz.aaL() || issue.Code == baa.gaz.aaK()); }
        internal bool agyq(Expander e) { return e.IsExpanded; }
        /// <summary>
        /// This may return null when the expander holds no ScrollViewer, and the following
        /// predicate filters those cases out.
        /// </summary>
        internal ScrollViewer agyr(Expander e) { return B<ScrollViewer>(e); }
        internal bool agys(ScrollViewer v) { return v != null; }
        internal bool agyu(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableTileViewModel> agyv(AreaTabViewModel a) { return a.Tables; }
        internal bool agyw(TableTileViewModel t) { return t.Status == TableStatus.Occupied; }
        internal bool agyx(OrderLineViewModel l) { return l.IsSent; }
        internal IEnumerable<TableTileViewModel> agyy(AreaTabViewModel a) { return a.Tables; }
        /// <summary>
        /// Only open popups with a FrameworkElement as their child are taken, so they can be
        /// measured and captured. A closed popup, or one with a non-element child, is skipped.
        /// </summary>
        internal bool agyz(Popup p) { return p.IsOpen && p.Child is FrameworkElement; }
        internal bool agzf(fwv a) { return a.Shift; }
        internal bool agzg(fwv a) { return !a.Shift; }
        internal string agzh(fwt r) { return r.Screen; }
        internal double agzi(fwt r) { return r.Y; }
        internal double agzj(fwt r) { return r.X; }
        internal string agzk(fwu g) { return g.Screen; }
        internal bool agzl(fwv a) { return a.Shift; }
        internal string agzm(fwv a) { return a.Screen; }
        internal bool agzn(fwv a) { return !a.Shift; }
        internal string agzo(fwv a) { return a.Screen; }
        internal bool agzp(fwv a) { return a.Shift; }
        internal bool agzq(fwv a) { return !a.Shift; }
        internal bool agzr(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool agzt(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal IEnumerable<TableDto> agzu(AreaDto a) { return a.Tables; }
        /// <summary>
        /// A table is free only when its status is Available and it has no reservation. An
        /// Available table that carries a reservation is excluded.
        /// </summary>
        internal bool agzv(TableDto t) { return t.Status == TableStatus.Available && t.Reservation == null; }
        internal bool agzw(TableDto t) { return t.Status == TableStatus.Occupied; }
        /// <summary>
        /// Only a base recipe with more than one line matches. A recipe tied to a portion, or one
        /// that scales another recipe, is excluded, and so is a single-line recipe.
        /// </summary>
        internal bool agzx(RecipeDto r) { return r is { PortionId: null, Lines.Count: > 1, ScaleOfBase: null }; }
        /// <summary>
        /// The viewer is matched by its layout width, 352, with a tolerance of 1 to absorb rounding
        /// in double layout values. A hidden viewer of the same width is skipped.
        /// </summary>
        internal bool agzy(ScrollViewer s) { return s.IsVisible && Math.Abs(s.Width - 352) < 1; }
        internal bool agzz(StockItemDto i) { return i.Kind == StockItemKind.Sellable; }
        internal bool ahaa(StockItemDto i) { return i.Kind == StockItemKind.Ingredient; }
        /// <summary>
        /// An area qualifies only if at least three of its tables are free with no reservation. An
        /// area with fewer free tables, or with none at all, is skipped.
        /// </summary>
        internal bool ahab(FloorAreaRow a) { return a.Dto.Tables.Count(t => t.Status == TableStatus.Available && t.Reservation == null) >= 3; }
        /// <summary>
        /// A row must be idle in the view model and also Available with no reservation in its DTO.
        /// Both checks are needed because either one alone can be true while the other is not.
        /// </summary>
        internal bool ahad(FloorTableRow t) { return !t.IsBusy && t.Dto.Status == TableStatus.Available && t.Dto.Reservation == null; }
        internal bool ahae(ProductDto p) { return p.Name == baa.gaz.alY(); }
        internal IEnumerable<TableDto> ahaf(AreaDto a) { return a.Tables; }
        /// <summary>
        /// This picks an open order whose running total is above 100. A table with no current order
        /// never matches, even if CurrentTotal holds a value.
        /// </summary>
        internal bool ahag(TableDto t) { return t.CurrentOrderId != null && t.CurrentTotal > 100m; }
        /// <summary>
        /// This handler, together with the next two, blocks keys, text composition and mouse
        /// buttons. Text composition is handled separately because typed characters arrive through
        /// TextInput even when the key events are consumed.
        /// </summary>
        internal void ahah(object z, KeyEventArgs e) { e.Handled = true; }
        internal void ahai(object z, TextCompositionEventArgs e) { e.Handled = true; }
        internal void ahaj(object z, MouseButtonEventArgs e) { e.Handled = true; }
        internal bool ahak(LoginUserDto u) { return u.Name.StartsWith(baa.gaz.BCG(), StringComparison.Ordinal); }
        internal bool ahal(LoginUserDto u) { return u.RoleName == baa.gaz.aPq(); }
        internal bool aham(AreaTabViewModel a) { return a.Name == baa.gaz.avC(); }
        internal IEnumerable<TableTileViewModel> ahan(AreaTabViewModel a) { return a.Tables; }
        internal IEnumerable<TableTileViewModel> ahao(AreaTabViewModel a) { return a.Tables; }
        internal bool ahap(TableTileViewModel x) { return x.Name == baa.gaz.avL(); }
        internal bool ahaq(CategoryTileViewModel c) { return c.Name == baa.gaz.aTj(); }
        internal bool ahar(MenuCategoryRow c) { return c.Name == baa.gaz.aTj(); }
        /// <summary>
        /// Window message hook for the capture window. It handles only WM_GETMINMAXINFO and returns
        /// 0 for every other message, so the window's normal processing is left alone.
        /// </summary>
        internal nint ahat(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WmGetMinMaxInfo = 0x0024;
            if (msg != WmGetMinMaxInfo) return 0;
            // lParam points to the MINMAXINFO the system passes with this message. The struct is
            // read into a managed copy, edited, and written back, because edits to the copy alone
            // would never reach the system.
            var mmi = Marshal.PtrToStructure<fwx>(lParam);
            // Both limits are set to 8000 by 8000 so that a window sized for a large capture is
            // not clamped to the screen. The system would otherwise cap the window at the
            // desktop's maximum track size.
            mmi.C = new() { A = 8000, a = 8000 };
            mmi.a = new() { A = 8000, a = 8000 };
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
        internal bool ahav(PromotionTemplateDto t) { return t.Template == PromotionTemplate.Lottery; }
        internal bool ahaw(SelectableTarget t) { return t.IsCategory && t.Name == baa.gaz.aQb(); }
        internal bool ahay(QrProductRow p) { return p.HasCampaign; }
        internal IEnumerable<TableDto> ahaz(AreaDto a) { return a.Tables; }
        internal bool ahba(TableDto t) { return t.Status is TableStatus.Available; }
        internal bool ahbb(ProductDto p) { return p.Name == baa.gaz.alY(); }
        internal bool ahbc(SuggestionRow r) { return r.Name.Contains(baa.gaz.aUs(), StringComparison.CurrentCultureIgnoreCase); }
        internal bool ahbd(StockItemDto i) { return i.Name.StartsWith(baa.gaz.aMF(), StringComparison.CurrentCultureIgnoreCase); }
    }

    private sealed class fxa
    {
        public KeyValueRow kitchen;
        /// <summary>
        /// The printer is matched by the name stored in the kitchen setting. kitchen must be
        /// assigned before this predicate runs.
        /// </summary>
        internal bool ahbe(PrinterEditModel p) { return p.Name == kitchen.Value; }
    }
    private sealed partial class fxb
    {
        public StockCountSection count;
    }
}
