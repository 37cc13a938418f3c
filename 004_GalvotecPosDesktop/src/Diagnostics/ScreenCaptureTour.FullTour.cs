/*
 * Drives the main window through a scripted sequence of screens and saves a screenshot at each
 * stop, then shuts the application down. RunAsync sizes the window first, then checks a chain of
 * flags; the first flag that is set runs one focused capture routine and returns. With no flag
 * set, it logs in as the manager by PIN through the API and walks the floor, order, payment, cash,
 * delivery, reports and admin pages through the navigator. Along the way it uses the DemoPosApi
 * service's delays and scenario switches to hold screens in states worth capturing. Each stop
 * waits a fixed delay so the UI can render before the capture, and any failure is logged before
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
	/// <summary>
	/// Services are resolved from this provider at each step rather than cached, so every step uses
	/// whatever instance the container hands out at that point.
	/// </summary>
	private readonly IServiceProvider _services;

	private readonly Views.ShellWindow _window;

	/// <summary>
	/// When null, no directory is created and the captures gated by fullRun near the end of
	/// RunAsync are skipped.
	/// </summary>
	private readonly string? _outputDirectory;

	private readonly ILogger<ScreenCaptureTour> _logger;

	/// <summary>
	/// Runs the whole tour on the calling context; every path, including the early returns of the
	/// focused modes and any exception, ends in application shutdown.
	/// </summary>
	public async Task RunAsync()
	{
		// The outer try/finally keeps shutdown separate from error logging, so the application
		// exits whether the tour completes, returns early or throws.
		try
		{
			try
			{
				if (_outputDirectory != null)
				{
					// CreateDirectory does nothing if the directory already exists, so repeated
					// runs into the same folder are fine.
					Directory.CreateDirectory(_outputDirectory);
				}
				// The window is set back to Normal state because Width and Height have no visible
				// effect while it is maximized.
				_window.WindowState = WindowState.Normal;
				_window.Width = 1366.0;
				_window.Height = 768.0;
				await DelayAsync(800);
				await ResizeAsync(1366.0, 768.0);

				INavigator navigator = _services.GetRequiredService<INavigator>();
				ShellViewModel shell = _services.GetRequiredService<ShellViewModel>();

				// The flags are checked in this order and the first match wins, so if several
				// flags are set only the earliest routine in the chain runs.
				if (IsV3Tour)
				{
					await CaptureV3TourAsync();
					return;
				}
				if (IsSadePreviewOnly)
				{
					await CaptureSadePreviewAsync();
					return;
				}
				if (IsCallerIdOnly)
				{
					await CaptureCallerIdAsync();
					return;
				}
				if (IsBlockedCallersOnly)
				{
					await CaptureBlockedCallersAsync();
					return;
				}
				if (IsSetupOnly)
				{
					await CaptureSetupAsync();
					return;
				}
				if (IsConnectionOnly)
				{
					await CaptureConnectionAsync();
					return;
				}
				if (IsEasyAdminOnly)
				{
					await CaptureEasyAdminAsync();
					return;
				}
				if (IsCustomerAccountOnly)
				{
					await CaptureCustomerAccountAsync();
					return;
				}
				if (IsImageLibraryOnly)
				{
					await CaptureImageLibraryAsync();
					return;
				}
				if (IsConnectionsCenterOnly)
				{
					await CaptureConnectionsCenterAsync();
					return;
				}
				if (IsPrinterWizardOnly)
				{
					await CapturePrinterWizardAsync();
					return;
				}
				if (IsIntegrationOnly)
				{
					await CaptureIntegrationAsync();
					return;
				}
				if (IsTouchOnly)
				{
					await CaptureTouchAsync();
					return;
				}
				if (IsUpdateOnly)
				{
					await CaptureUpdateAsync();
					return;
				}
				if (IsSoldOutOnly)
				{
					await CaptureSoldOutAsync();
					return;
				}
				if (IsSalesOnly)
				{
					await CaptureSalesAsync();
					return;
				}
				if (IsFloorStatusOnly)
				{
					await CaptureFloorStatusAsync();
					return;
				}
				if (IsCustomerDisplayOnly)
				{
					await CaptureCustomerDisplayAsync();
					return;
				}
				if (IsCustomerDisplaySplitOnly)
				{
					await CaptureCustomerDisplaySplitAsync();
					return;
				}
				if (IsSupportOnly)
				{
					await CaptureSupportAsync();
					return;
				}
				if (IsReportsOnly)
				{
					await CaptureReportsAsync();
					return;
				}
				if (IsEmptyReportsOnly)
				{
					await CaptureEmptyReportsAsync();
					return;
				}
				if (IsOrderSlipOnly)
				{
					await CaptureOrderSlipAsync();
					return;
				}
				if (IsV1012Only)
				{
					await CaptureV1012Async();
					return;
				}
				if (IsStockSetupOnly)
				{
					await CaptureStockSetupAsync();
					return;
				}
				if (IsCupLabelOnly)
				{
					await CaptureCupLabelAsync();
					return;
				}
				// Either of the two dialog-fit flags leads to the same routine.
				if (IsDialogFitShots || IsDialogFitOnly)
				{
					await CaptureDialogFitAsync();
					return;
				}
				if (IsEndOfDayOnly)
				{
					await CaptureEndOfDayAsync();
					return;
				}
				if (IsCashBreakdownOnly)
				{
					await CaptureCashBreakdownAsync();
					return;
				}
				if (IsBundleWizardOnly)
				{
					await CaptureBundleWizardAsync();
					return;
				}
				if (IsCashBarOnly)
				{
					await CaptureCashBarAsync();
					return;
				}
				if (IsMenuBoardOnly)
				{
					await CaptureMenuBoardAsync();
					return;
				}
				if (IsMenuBoard1114Only)
				{
					await CaptureMenuBoard1114Async();
					return;
				}
				if (IsFiscalDeviceOnly)
				{
					await CaptureFiscalDeviceAsync();
					return;
				}

				// This capture is taken before any login, while the shell still shows the login
				// screen.
				await CaptureAsync(TourStrings.LoginShot());

				IPosApi api = _services.GetRequiredService<IPosApi>();
				DeviceCredentials credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;
				PinLoginRequest loginRequest = new PinLoginRequest
				{
					DeviceId = credentials.DeviceId,
					DeviceSecret = credentials.DeviceSecret,
					Pin = TourStrings.DemoPin()
				};
				IReadOnlyList<LoginUserDto> users = await api.GetLoginUsersAsync(credentials, default(CancellationToken));
				// First throws if no login user has the manager role; the exception ends the tour
				// through the catch below.
				loginRequest.UserId = users.First(u => u.RoleName == TourStrings.ManagerRole()).Id;
				LoginResponse login = await api.PinLoginAsync(loginRequest, default(CancellationToken));
				await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
				await DelayAsync(900);
				await CaptureAsync(TourStrings.FloorShot());

				// The cast assumes a completed login lands on the floor page and throws otherwise.
				FloorViewModel floor = (FloorViewModel)shell.CurrentPage;
				// The first occupied table found across all areas is reused later for the
				// dark-theme and Full HD order shots.
				TableTileViewModel table = floor.Areas.SelectMany(a => a.Tables).First(t => t.Status == TableStatus.Occupied);
				await navigator.ToOrderAsync(new OrderContext
				{
					OrderId = table.OrderId,
					TableId = table.Id,
					TableName = table.Name
				});
				await DelayAsync(900);

				OrderViewModel order = (OrderViewModel)shell.CurrentPage;
				// With no loaded menu, the drink line and the product options dialog are skipped,
				// but the order is still saved and paid.
				var menu = _services.GetRequiredService<IMenuService>().Current;
				if (menu != null)
				{
					// Picks the last drink category in menu order and selects its matching tile,
					// so the product grid shows that category in the capture.
					CategoryDto drink = menu.Categories.Last(c => IsDrinkCategory(menu, c));
					order.SelectCategoryCommand.Execute(order.Categories.First(c => c.Id == drink.Id));
					ProductDto drinkProduct = menu.ProductsOf(drink.Id).First(p => IsTourDrink(menu, p));
					order.AddPending(new AddLineRequest
					{
						ProductId = drinkProduct.Id,
						Quantity = 2m
					}, drinkProduct, menu);
				}
				await DelayAsync(500);
				await CaptureAsync(TourStrings.OrderShot());

				if (menu != null)
				{
					// The options dialog is started without awaiting it so the tour can capture it
					// while it is open; CloseAll then dismisses it.
					ProductDto optionProduct = menu.Categories.SelectMany(c => ProductsInCategory(menu, c)).First(p => HasProductOptions(menu, p));
					_ = _services.GetRequiredService<IDialogService>().PickProductOptionsAsync(optionProduct, menu);
					await DelayAsync(500);
					await CaptureAsync(TourStrings.ProductOptionsShot());
					_services.GetRequiredService<IDialogService>().CloseAll();
					await DelayAsync(300);
				}

				// The order is saved before navigating, because ToPaymentAsync is given the saved
				// order's Id.
				await order.SaveAsync(true);
				await navigator.ToPaymentAsync(order.Order.Id, false);
				await DelayAsync(800);
				await CaptureAsync(TourStrings.PaymentShot());

				DemoPosApi demoApi = _services.GetRequiredService<DemoPosApi>();
				IDialogService dialogs = _services.GetRequiredService<IDialogService>();
				// As with the options dialog, the buyer dialog is shown pre-filled with demo buyer
				// data, not awaited, captured and then closed.
				_ = dialogs.AskBuyerAsync(FiscalDocumentType.Invoice, new FiscalDocumentRequest
				{
					DocumentType = FiscalDocumentType.Invoice,
					BuyerTaxId = TourStrings.DemoBuyerTaxId(),
					BuyerName = TourStrings.DemoBuyerName(),
					BuyerTaxOffice = TourStrings.DemoBuyerTaxOffice()
				});
				await DelayAsync(500);
				await CaptureAsync(TourStrings.BuyerDialogShot());
				dialogs.CloseAll();
				await DelayAsync(300);

				PagedResult<OrderSummaryDto> deliveries = await api.GetOrdersAsync(new OrderQuery
				{
					OpenOnly = true,
					Type = OrderType.Delivery
				}, default(CancellationToken));
				// Without an open delivery order, both the navigation and the card payment capture
				// are skipped.
				OrderSummaryDto? deliveryOrder = deliveries.Items.FirstOrDefault();
				if (deliveryOrder != null)
				{
					await navigator.ToPaymentAsync(deliveryOrder.Id, false);
					await DelayAsync(600);
				}
				if (deliveryOrder != null && shell.CurrentPage is PaymentViewModel cardPayment)
				{
					// A 4 second card delay keeps the payment in progress, so the capture at about
					// 2.3 seconds shows the waiting state; the delay is set back to 700 ms once
					// the payment completes.
					demoApi.CardDelay = TimeSpan.FromSeconds(4);
					cardPayment.SelectTypeCommand.Execute(PaymentType.Card);
					Task paying = cardPayment.PayCommand.ExecuteAsync(null);
					await DelayAsync(2300);
					await CaptureAsync(TourStrings.CardPaymentShot());
					await paying;
					demoApi.CardDelay = TimeSpan.FromMilliseconds(700);
					await cardPayment.FinishCommand.ExecuteAsync(null);
					await DelayAsync(500);
				}

				PagedResult<OrderSummaryDto> takeaways = await api.GetOrdersAsync(new OrderQuery
				{
					OpenOnly = true,
					Type = OrderType.Takeaway
				}, default(CancellationToken));
				// Orders are sorted by total and the second cheapest is taken, leaving the
				// cheapest for the loyalty step; this throws if fewer than two takeaway orders are
				// open.
				OrderSummaryDto recoveryOrder = takeaways.Items.OrderBy(o => o.TotalAmount).Skip(1).First();
				// The recovery scenario is switched on only around this one payment, so only this
				// order ends up needing fiscal recovery.
				demoApi.FiscalScenario = DemoFiscalScenario.RecoveryRequired;
				PaymentResponse payment = await api.AddPaymentAsync(recoveryOrder.Id, new AddPaymentRequest
				{
					Type = PaymentType.Card,
					Amount = recoveryOrder.TotalAmount - recoveryOrder.PaidAmount
				}, null, null, default(CancellationToken));
				demoApi.FiscalScenario = DemoFiscalScenario.None;
				await navigator.ToPaymentAsync(recoveryOrder.Id, false);
				await DelayAsync(700);

				// The last card payment on the returned order supplies the auth code, masked card
				// number and amount shown in the recovery dialog.
				PaymentDto cardLine = payment.Order.Payments.Last(p => p.Type == PaymentType.Card);
				_ = dialogs.ResolveFiscalRecoveryAsync(new FiscalRecoveryInfo(payment.Order.Id, payment.Order.OrderNo, payment.Order.TableName, payment.Order.FiscalRecoveryNote, cardLine.CardAuthCode, cardLine.CardMaskedPan, cardLine.Amount));
				await DelayAsync(500);
				await CaptureAsync(TourStrings.FiscalRecoveryShot());
				dialogs.CloseAll();
				// The recovery is then marked completed through the API with the demo PIN, after
				// the dialog has been captured and closed.
				await api.ResolveFiscalRecoveryAsync(payment.Order.Id, new ResolveFiscalRecoveryRequest
				{
					Action = FiscalRecoveryAction.MarkCompleted,
					Note = TourStrings.FiscalRecoveryNote()
				}, TourStrings.DemoPin(), default(CancellationToken));

				// The open takeaway list is fetched again after the recovery, and its cheapest
				// entry is used for the loyalty payment.
				PagedResult<OrderSummaryDto> remaining = await api.GetOrdersAsync(new OrderQuery
				{
					OpenOnly = true,
					Type = OrderType.Takeaway
				}, default(CancellationToken));
				OrderSummaryDto loyaltyOrder = remaining.Items.OrderBy(o => o.TotalAmount).First();
				// A 60 second approval delay keeps the loyalty payment waiting long enough to
				// capture it; StopWaitingCommand ends the wait and the delay drops to 4 seconds.
				demoApi.LoyaltyApprovalDelay = TimeSpan.FromSeconds(60);
				await navigator.ToPaymentAsync(loyaltyOrder.Id, false);
				await DelayAsync(700);
				if (shell.CurrentPage is PaymentViewModel loyaltyPayment)
				{
					loyaltyPayment.SelectTypeCommand.Execute(PaymentType.Loyalty);
					loyaltyPayment.QrToken = TourStrings.DemoLoyaltyQrToken();
					await loyaltyPayment.LookupMemberCommand.ExecuteAsync(null);
					await DelayAsync(300);
					await CaptureAsync(TourStrings.LoyaltyLookupShot());
					_ = loyaltyPayment.PayCommand.ExecuteAsync(null);
					await DelayAsync(900);
					await CaptureAsync(TourStrings.LoyaltyWaitingShot());
					((ICommand)loyaltyPayment.StopWaitingCommand).Execute(null);
				}
				demoApi.LoyaltyApprovalDelay = TimeSpan.FromSeconds(4);

				await navigator.ToCashAsync();
				await DelayAsync(800);
				await CaptureAsync(TourStrings.CashShot());
				// A count is started only when a cash session is open; demo counts go into the
				// entries at index 1 and 3, so the list needs at least four entries, and the count
				// is cancelled after the capture.
				if (shell.CurrentPage is CashViewModel cash && cash.HasOpenSession)
				{
					((ICommand)cash.StartCountCommand).Execute(null);
					cash.Counts[1].Count = 5;
					cash.Counts[3].Count = 7;
					await DelayAsync(400);
					await CaptureAsync(TourStrings.CashCountShot());
					((ICommand)cash.CancelCountCommand).Execute(null);
				}

				await navigator.ToDeliveryAsync();
				await DelayAsync(1200);
				await CaptureAsync(TourStrings.DeliveryShot());

				await navigator.ToFloorAsync();
				await DelayAsync(500);
				// An incoming delivery order and a printer alert are raised while the floor is
				// shown; the delivery alert is dismissed after its capture, but the printer alert
				// stays up until the printers section has been captured.
				demoApi.SimulateIncomingDeliveryOrder(true);
				demoApi.SimulatePrinterAlert(TourStrings.DemoPrinterName(), TourStrings.DemoPrinterAlert());
				await DelayAsync(700);
				await CaptureAsync(TourStrings.DeliveryAlertShot());
				((ICommand)shell.DismissDeliveryAlertCommand).Execute(null);

				await navigator.ToReportsAsync();
				await DelayAsync(900);
				await CaptureAsync(TourStrings.ReportsShot());

				await navigator.ToAdminAsync();
				await DelayAsync(900);
				await CaptureAsync(TourStrings.AdminShot());
				if (shell.CurrentPage is AdminViewModel admin)
				{
					// Each OfType(...).First() lookup throws if the admin page lacks that section,
					// which ends the tour.
					admin.SelectedSection = admin.Sections.OfType<PrintersAdminSection>().First();
					await DelayAsync(900);
					await CaptureAsync(TourStrings.PrintersShot());
					((ICommand)shell.DismissPrinterAlertCommand).Execute(null);

					admin.SelectedSection = admin.Sections.OfType<ConnectionsAdminSection>().First();
					await DelayAsync(800);
					await CaptureAsync(TourStrings.ConnectionsShot());

					// The license is set to need offline activation so a 30-day challenge can be
					// created and captured, then set back to valid and reloaded so later screens
					// show a normal license.
					demoApi.SetLicense(LicenseStateCode.OfflineActivationRequired, true, true);
					LicenseAdminSection license = admin.Sections.OfType<LicenseAdminSection>().First();
					admin.SelectedSection = license;
					await DelayAsync(800);
					await license.ReloadCommand.ExecuteAsync(null);
					license.OfflineDays = 30;
					await license.CreateChallengeCommand.ExecuteAsync(null);
					await DelayAsync(600);
					await CaptureAsync(TourStrings.LicenseChallengeShot());
					demoApi.SetLicense(LicenseStateCode.Valid, false, true);
					await license.ReloadCommand.ExecuteAsync(null);

					admin.SelectedSection = admin.Sections.OfType<DeliveryAdminSection>().First();
					await DelayAsync(800);
					await CaptureAsync(TourStrings.DeliverySettingsShot());
				}

				await CaptureAdditionalScreensAsync();
				await CaptureSettingsScreensAsync();
				await CaptureRemainingScreensAsync();

				bool fullRun = _outputDirectory != null;
				// Restores the 1366×768 size before the remaining shots, whatever size the helper
				// passes left behind.
				await ResizeAsync(1366.0, 768.0);
				if (fullRun)
				{
					await navigator.ToAdminAsync();
					await DelayAsync(700);
				}
				// The sound settings shot is taken only on a full run, and only if the admin page
				// has that section.
				if (fullRun && shell.CurrentPage is AdminViewModel soundAdmin)
				{
					SoundSettingsViewModel? sound = soundAdmin.Sections.OfType<SoundSettingsViewModel>().FirstOrDefault();
					if (sound != null)
					{
						soundAdmin.SelectedSection = sound;
						await DelayAsync(800);
						await CaptureAsync(TourStrings.SoundSettingsShot());
					}
				}
				if (fullRun)
				{
					await CaptureOutputOnlyScreensAsync();
				}

				// The dark theme stays applied for the dark floor, order and payment shots and is
				// replaced by the light theme before the Full HD shots.
				_services.GetRequiredService<IThemeService>().Apply(ThemeKind.Dark);
				await navigator.ToFloorAsync();
				await DelayAsync(900);
				await CaptureAsync(TourStrings.DarkFloorShot());
				if (fullRun)
				{
					await navigator.ToOrderAsync(new OrderContext
					{
						OrderId = table.OrderId,
						TableId = table.Id,
						TableName = table.Name
					});
					await DelayAsync(900);
					await CaptureAsync(TourStrings.DarkOrderShot());
					// The dark payment shot needs the order page to have an order loaded;
					// otherwise it is skipped.
					if (shell.CurrentPage is OrderViewModel darkOrder && darkOrder.Order is OrderDto darkOrderDto)
					{
						await navigator.ToPaymentAsync(darkOrderDto.Id, false);
						await DelayAsync(800);
						await CaptureAsync(TourStrings.DarkPaymentShot());
					}
				}

				_services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);
				// At 1920×1080 the same table's order is captured, plus floor and stock levels on
				// a full run.
				await ResizeAsync(1920.0, 1080.0);
				await navigator.ToOrderAsync(new OrderContext
				{
					OrderId = table.OrderId,
					TableId = table.Id,
					TableName = table.Name
				});
				await DelayAsync(900);
				await CaptureAsync(TourStrings.FullHdOrderShot());
				if (fullRun)
				{
					await navigator.ToFloorAsync();
					await DelayAsync(900);
					await CaptureAsync(TourStrings.FullHdFloorShot());
					await navigator.ToInventoryAsync(StockSectionKind.Levels);
					await DelayAsync(1200);
					await CaptureAsync(TourStrings.FullHdInventoryShot());
				}

				// The lock screen is captured and then unlocked right away.
				await navigator.LockAsync();
				await DelayAsync(500);
				await CaptureAsync(TourStrings.LockShot());
				navigator.Unlock();

				// A full garbage collection runs and pending finalizers are drained before the
				// finish entry is logged.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				StartupMetrics.Log(_logger, TourStrings.TourFinished());
			}
			catch (Exception ex)
			{
				// The error is logged and not rethrown, so the finally block still shuts down with
				// exit code 0 after a failed tour.
				_logger.LogError(ex, TourStrings.TourFailed());
			}
		}
		finally
		{
			Application.Current.Shutdown(0);
		}
	}
}
