/*
 * Drives the running desktop app through licence, admin, order, purchase-assistant, inventory and
 * compatibility screens in one fixed sequence and captures a shot of each. Services come from the
 * container in `_sp`. `DemoPosApi` is changed before each shot to put the app into the wanted
 * licence or module state. The navigators change the current page, and `shell.CurrentPage` is
 * pattern-matched to reach its view model and set its properties. Order matters: each state is set
 * before navigation or capture, and `RestoreNormalAsync` or `EnableAllModules` undoes it before
 * the next group of screens.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

// Demo Mode ekran turu: her ekranı sırayla açar ve PNG olarak kaydeder.
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Every step is awaited in turn, so each capture follows its state change and pause. A missing
    /// page or admin section only skips its block, and the rest of the tour still runs.
    /// </summary>
    public async Task RunAsync()
    {
        var nav = _sp.GetRequiredService<INavigator>();
        var shell = _sp.GetRequiredService<ShellViewModel>();
        var demo = _sp.GetRequiredService<DemoPosApi>();
        var dialog = _sp.GetRequiredService<IDialogService>();
        var lic = _sp.GetRequiredService<ILicenseNavigator>();

        // The tour starts with all modules on and a trial state whose signup flag is true, before
        // any licence modal is opened.
        demo.EnableAllModules();
        demo.SetLicense(LicenseStateCode.InTrial, preGrace: false, trialSignupAvailable: true);
        await Pause(400);

        // --- Lisans ekranları ---
        await lic.ToSetupChoiceAsync();                 // MODAL: licence-select
        await Pause(700);
        // The capture is taken while the setup-choice modal opened above is showing.
        await Cap(SnapFile.TrialWelcome);                // trial-welcome (login ekranı arkada)
        await lic.ToTrialSignupAsync();                  // MODAL: trial-signup / code-sent
        await Pause(500);
        // The form is filled only if the signup modal really became the current page. The capture
        // below is taken either way.
        if (shell.CurrentPage is TrialSignupViewModel sig)
        {
            // Doldurup çaka gönderiyoruz ki code-sent fazı da çekilsin.
            sig.FullName = SnapTr.KullaniciAdSoyad;
            sig.BusinessName = SnapTr.DemoIslemeri;
            sig.Phone = SnapTr.YerTel;
            sig.Email = SnapTr.Eposta;
            sig.City = SnapTr.Istanbul;
            sig.District = SnapTr.BeyogluIlce;
            sig.KvkkAccepted = true;
            // Awaiting the command lets the send finish before the pause, so the TrialSignup shot
            // shows the state after sending.
            await sig.SendCodeCommand.ExecuteAsync(null);
            await Pause(500);
        }
        await Cap(SnapFile.TrialSignup);                 // trial-signup

        // The trial state is set before navigating, so the reports page loads with it.
        demo.SetTrial(2);
        await nav.ToReportsAsync();
        await Pause(1200);
        await Cap(SnapFile.TrialDashboard);              // trial-dashboard

        // The expired state is switched on the reports page already open, with no navigation. The
        // 1200 ms pause gives the page time to react.
        demo.SetTrialExpired();
        await Pause(1200);
        await Cap(SnapFile.TrialExpired);                // trial-expired
        // Normal state is restored first, so the grace state below does not build on the expired
        // one.
        await RestoreNormalAsync(demo, dialog);

        // Grace: kullanıcı salon ekranında grace modalını görsün.
        demo.SetGrace(2);
        await nav.ToFloorAsync();
        await Pause(1200);
        await Cap(SnapFile.GraceWarning);                // grace-warning (modal)

        // Sıkı grace → akar kilit.
        demo.SetMembershipLocked(LicenseStateCode.FloatingGrace);
        await Pause(1200);
        await Cap(SnapFile.FloatingLock);                // floating-lock (modal)

        // Kapanış modu.
        _sp.GetRequiredService<ILicenseUi>().SetCloseOutMode(true);
        await lic.ToCloseOutAsync();
        await Pause(900);
        await Cap(SnapFile.CloseOut);                    // close-out tam ekran
        _sp.GetRequiredService<ILicenseUi>().SetCloseOutMode(false);

        // --- Yönetim ekranları ---
        await RestoreNormalAsync(demo, dialog);
        await nav.ToAdminAsync();
        await Pause(800);
        if (shell.CurrentPage is AdminViewModel ad)
        {
            // modules-admin: birkaç modül kapalı görünsün
            if (ad.Sections.OfType<ModulesAdminSection>().FirstOrDefault() is { } mods)
            {
                // Every module is licensed except the three excluded here. The section is reloaded
                // after being selected so it reads this list, and `EnableAllModules` restores the
                // full set after the capture.
                demo.SetLicensedModules(Enum.GetValues<LicensedModule>()
                    .Where(m => m is not (LicensedModule.QrMenu or LicensedModule.Inventory or LicensedModule.PurchaseAssistant))
                    .ToArray());
                ad.SelectedSection = mods;
                await Pause(900);
                await mods.ReloadCommand.ExecuteAsync(null);
                await Pause(500);
                await Cap(SnapFile.ModulesAdmin);
                demo.EnableAllModules();
            }

            if (ad.Sections.OfType<LicenseAdminSection>().FirstOrDefault() is { } ls)
            {
                // The trial state exists only for this shot. The app is restored afterwards, and
                // the section is reloaded again so it no longer shows trial data.
                demo.SetTrial(5);
                ad.SelectedSection = ls;
                await Pause(800);
                await ls.ReloadCommand.ExecuteAsync(null);
                await Pause(600);
                await Cap(SnapFile.LicenseAdmin);            // license-admin
                await RestoreNormalAsync(demo, dialog);
                await ls.ReloadCommand.ExecuteAsync(null);
            }

            // promotions-admin: admin sekmelerinde + wizard.
            if (ad.Sections.OfType<PromotionsAdminSection>().FirstOrDefault() is { } pa)
            {
                ad.SelectedSection = pa;
                await Pause(1000);
                // The first promotion is selected so the detail view is filled. If the list is
                // empty this is null.
                pa.Selected = pa.Promotions.FirstOrDefault();
                await Pause(400);
                await Cap(SnapFile.PromotionsAdmin);
                // The wizard shots are taken only when a HappyHour template is offered.
                var tpl = pa.Templates.FirstOrDefault(t => t.Template == PromotionTemplate.HappyHour);
                if (tpl is not null)
                {
                    pa.NewFromTemplateCommand.Execute(tpl);
                    await Pause(500);
                    if (pa.Wizard is { } wz)
                    {
                        wz.Name = SnapTr.IkindiFirsati;
                        wz.ReceiptLabel = SnapTr.IkindiFirsatiFisi;
                        // Hedef olarak Kategoriler sekmesi: İçecekler seçili
                        foreach (var t in wz.Targets.Where(t => t.IsCategory && t.Name == SnapTr.Icecekler))
                            t.IsSelected = true;
                        wz.RefreshSelectionCommand.Execute(null);
                        wz.SelectWeekdaysCommand.Execute(null);
                        // The wizard jumps straight to step 3 for the AdminPromoRules shot. Later
                        // it jumps to step 5 for the preview.
                        wz.StepIndex = 3;
                        await Pause(600);
                        await Cap(SnapFile.AdminPromoRules);
                        // The product match ignores case through `ToLower` and falls back to the
                        // first product. The preview line's product is set only when both a line
                        // and a product exist.
                        var pick = wz.Products.FirstOrDefault(p => p.Name.ToLower().Contains(SnapTr.Latte))
                                   ?? wz.Products.FirstOrDefault();
                        if (wz.PreviewLines.FirstOrDefault() is { } line && pick is not null) line.Product = pick;
                        // The preview time is today at 16:00, that is, midnight plus 16 hours.
                        wz.PreviewAt = DateTime.Today.AddHours(16);
                        wz.StepIndex = 5;
                        await wz.RunPreviewCommand.ExecuteAsync(null);
                        await Pause(700);
                        await Cap(SnapFile.AdminPromoWizard);
                        // Cancelling closes the wizard, so the section is not left in wizard mode.
                        wz.CancelCommand.Execute(null);
                        await Pause(300);
                    }
                }
            }

            if (ad.Sections.OfType<QrMenuAdminSection>().FirstOrDefault() is { } qr)
            {
                ad.SelectedSection = qr;
                await Pause(1200);
                await Cap(SnapFile.QrAdmin);                // qr-admin
                qr.Tab = QrMenuTab.Tables;
                await Pause(800);
                // Up to three table rows are selected, or fewer if the list is shorter.
                foreach (var r in qr.Tables.Take(3)) r.IsSelected = true;
                await Pause(300);
                await Cap(SnapFile.QrAdminTables);          // qr-admin-tables
                qr.Tab = QrMenuTab.Products;
                // A product with a campaign is preferred. Otherwise the first product is used.
                qr.SelectedProduct = qr.Products.FirstOrDefault(p => p.HasCampaign) ?? qr.Products.FirstOrDefault();
                await Pause(1000);
                await Cap(SnapFile.QrAdminProducts);        // qr-admin-products
            }

            if (ad.Sections.OfType<MenuAdminSection>().FirstOrDefault() is { } ma)
            {
                ad.SelectedSection = ma;
                await Pause(900);
                if (ma.Products.FirstOrDefault() is { } mp)
                {
                    // The editor is opened with advanced fields shown, and the view is then
                    // scrolled to the photo editor for the capture.
                    ma.EditProductCommand.Execute(mp);
                    if (ma.Editing is { } ed) ed.ShowAdvanced = true;
                    await Pause(700);
                    ScrollIntoView<ProductPhotoEditor>();
                    await Pause(900);
                    await Cap(SnapFile.AdminMenuForm);      // admin-menu-form (fotoğraf bölümüne yakın)
                    ((System.Windows.Input.ICommand)ma.CancelEditCommand).Execute(null);
                }
            }

            if (ad.Sections.OfType<OwnerAppAdminSection>().FirstOrDefault() is { } oa)
            {
                ad.SelectedSection = oa;
                await Pause(900);
                // A link code is set directly, expiring 10 minutes from now.
                oa.Code = new OwnerLinkCodeDto(SnapTr.KodDurum, SnapTr.KodSatir,
                    DateTimeOffset.Now.AddMinutes(10), SnapTr.KodUrl);
                // The first argument is 9 min 42 s after the second, which is the current time.
                oa.UpdateRemaining(DateTimeOffset.Now.AddMinutes(9).AddSeconds(42), DateTimeOffset.Now);
                await Pause(400);
                await Cap(SnapFile.OwnerAppLink);          // owner-app-link
            }

            if (ad.Sections.OfType<UpdateAdminSection>().FirstOrDefault() is { } us)
            {
                ad.SelectedSection = us;
                await Pause(900);
                await Cap(SnapFile.AdminUpdates);           // admin-updates
            }
        }

        // --- Sipariş ekranı ---
        var api = _sp.GetRequiredService<IPosApi>();
        // The first table with status `Empty` is found across all areas. If none exists, the whole
        // order block is skipped.
        var menu = _sp.GetRequiredService<IMenuService>().Current!;
        var floor = await api.GetFloorAsync();
        var emptyTable = floor.Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.Status == TableStatus.Empty);
        if (emptyTable is not null && menu is not null)
        {
            await nav.ToOrderAsync(new OrderContext { TableId = emptyTable.Id, TableName = emptyTable.Name });
            await Pause(700);
            if (shell.CurrentPage is OrderViewModel order)
            {
                var flat = menu.Categories.SelectMany(c => c.Products).ToList();
                var catalog = flat.FirstOrDefault(p => p.Name == SnapTr.IcedLatte);
                // Three units of the matched product are added if it exists. Then up to three
                // other products are added with quantity 1 each, and the order is saved before the
                // capture.
                if (catalog is not null) order.AddPending(new AddLineRequest { ProductId = catalog.Id, Quantity = 3 }, catalog, menu);
                // Birkaç ürün daha ekle
                foreach (var p in flat.Where(p => p.Name != SnapTr.IcedLatte).Take(3))
                    order.AddPending(new AddLineRequest { ProductId = p.Id, Quantity = 1 }, p, menu);

                await order.SaveAsync();
                await Pause(1200);
                order.PromotionsExpanded = true;
                await Pause(400);
                await Cap(SnapFile.OrderView);               // order-view

                // Aynı siparişi iptal → açık masa.
                if (order.Order is { } o)
                {
                    // The saved order is cancelled through the API with the cashier role, so the
                    // demo floor is not left holding this order.
                    await api.CancelOrderAsync(o.Id, new CancelOrderRequest { Reason = SnapTr.DemoOverlayPaket },
                        Roles.KasaGorevlisi);
                }
            }
        }

        await nav.ToPurchaseAssistantAsync();
        await Pause(1500);
        if (shell.CurrentPage is PurchaseAssistantViewModel pa2)
        {
            // Kritik satırlardan biri açık kalsın
            var selected = pa2.AllRows.FirstOrDefault(r => r.Name.Contains(SnapTr.Sut, StringComparison.CurrentCultureIgnoreCase));
            if (selected != null) pa2.SelectedRow = selected;
            await Pause(1000);
            await Cap(SnapFile.PurchaseAssistant);          // purchase-assistant

            // Draft'ları üret ve bir tane seç
            await pa2.CreateDraftsCommand.ExecuteAsync(null);
            await Pause(600);
            pa2.Tab = PurchaseAssistantTab.Drafts;
            await Pause(500);
            pa2.SelectedDraft = pa2.Drafts.FirstOrDefault();
            await Pause(800);
            await Cap(SnapFile.PurchaseAssistantDrafts);    // purchase-assistant-drafts
        }

        await nav.ToInventoryAsync(StockSectionKind.Items);
        await Pause(1200);
        if (shell.CurrentPage is InventoryViewModel inv &&
            inv.Sections.OfType<StockItemsSection>().FirstOrDefault() is { } items)
        {
            // Bir stok kalemini seç → katalog paneli açılır
            items.Selected = items.Items.FirstOrDefault(i => i.Name.StartsWith(SnapTr.Suta, StringComparison.CurrentCultureIgnoreCase))
                             ?? items.Items.FirstOrDefault();
            await Pause(1500);
            ScrollIntoView<PurchaseAssistantItemPanelViewModel>();
            await Pause(400);
            await Cap(SnapFile.InventoryCatalog);        // inventory-industry
        }

        // This block runs only when the shell exposes a compatibility object. The second report
        // comes after the capture, so it is never captured, and the tour ends in the state it
        // leaves.
        if (shell.Compatibility is { } cmp)
        {
            await nav.ToFloorAsync();
            cmp.Report(SnapTr.EskiVeriYolu);
            await Pause(700);
            await Cap(SnapFile.CompatBlocked);  // compat-blocked
            cmp.Report(SnapTr.YuksekSurum);
            await Pause(300);
        }
    }
}
