/*
 * Runs generic fiscal operations on a Pavo device by building each receipt locally in a basket.
 * Two fields hold the shared state: _basket is the receipt being built, and _completed is the
 * result of a finished sale. Lines and discounts only change the basket, payment goes through
 * AddPaymentAsync, and closing a receipt returns _completed, so closing before that result exists
 * fails. A basket whose sale was submitted but has no result blocks voiding, a Z report and a new
 * receipt with the same sale key.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

#pragma warning disable CS1998

namespace Galvotec.Pos.Fiscal.Vendors;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase, IFiscalSaleRegistry, IFiscalPendingSales, IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy, IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn, IFiscalZBaseline
{
	protected override async Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct)
	{
		switch (operation)
		{
			case GmpOperation.Status:
				await QueryStatusAsync(ct).ConfigureAwait(false);
				return FiscalResult.Ok(Now);

			case GmpOperation.CashierLogin:
				return FiscalResult.Ok(Now);

			case GmpOperation.BeginReceipt begin:
			{
				var hint = ReceiptHint.Value;
				// The sale key comes from the hint when it has one; otherwise it is derived from
				// the hint's reference id, or from the header's reference id when there is no hint
				// or id.
				var saleKey = hint?.SaleKey ?? DeriveSaleKey(hint?.ReferenceId ?? begin.Header.ReferenceId);
				var basket = _basket;
				// A leftover unfinished basket is journaled and dropped, but a submitted basket
				// with the same key is refused, since selling again could duplicate a sale whose
				// outcome is unknown.
				if (basket != null && _completed == null)
				{
					if (basket.Submitted && basket.SaleKey == saleKey)
					{
						throw new FiscalException(FiscalErrorCode.RecoveryRequired,
							$"Bu adisyonun Pavo satışının (sipariş no {saleKey}) sonucu henüz doğrulanmadı: yeniden SATIŞ YAPMAYIN; kurtarma ekranından \"Pavo'da sorgula\" ile sonuçlandırın.",
							null);
					}

					await WriteJournalAsync("DiscardLocalReceipt",
						new { basket.SaleKey, basket.Submitted, NextSaleKey = saleKey },
						FiscalResult.Ok(Now)).ConfigureAwait(false);
					_basket = null;
				}

				_basket = new Basket(saleKey, begin.Header, hint?.FooterLines ?? Array.Empty<string>(), hint?.Currency ?? "TRY");
				_completed = null;
				return FiscalResult.Ok(Now);
			}

			case GmpOperation.AddLine addLine:
				RequireOpen().Lines.Add((addLine.Line, addLine.DepartmentNo));
				// Totals are recomputed from the whole basket after each change.
				return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };

			case GmpOperation.Discount discount:
				// A new discount replaces the earlier one instead of adding to it.
				RequireOpen().ReceiptDiscount = discount.Adjustment;
				return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };

			case GmpOperation.Subtotal:
				return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };

			case GmpOperation.Payment payment:
				return await AddPaymentAsync(payment.Value, ct).ConfigureAwait(false);

			case GmpOperation.CloseReceipt:
			{
				if (_completed == null)
				{
					throw new FiscalException(FiscalErrorCode.PaymentIncomplete, "Pavo satışı henüz gönderilmedi (ödeme toplamı karşılanmadı).", null);
				}

				// Only the timestamp is refreshed, and both fields are cleared so the next receipt
				// starts empty.
				var result = _completed with { Timestamp = Now };
				_basket = null;
				_completed = null;
				return result;
			}

			case GmpOperation.VoidReceipt:
				// Only a basket that was never sent can be voided; a completed or submitted sale
				// is kept.
				if (_completed != null)
				{
					throw new FiscalException(FiscalErrorCode.InvalidState, "Tamamlanmış Pavo satışı fiş iptaliyle değil, satış iptaliyle (CancelSale) geri alınır.", null);
				}
				if (_basket?.Submitted ?? false)
				{
					throw new FiscalException(FiscalErrorCode.RecoveryRequired,
						$"Pavo satışının sonucu belirsiz (sipariş no {_basket.SaleKey}); iptal edilmedi. Cihazdaki son satışı kontrol edin.",
						null);
				}
				_basket = null;
				return FiscalResult.Ok(Now);

			case GmpOperation.XReport:
				return await ReportAsync("XReport", ct).ConfigureAwait(false);

			case GmpOperation.ZReport:
			{
				if (_basket != null && _completed == null)
				{
					var open = _basket.Submitted;
					// A submitted basket blocks the Z report unless the device reports a settled
					// state; in-progress, suspended and unknown all count as open.
					if (open)
					{
						var state = (await QuerySaleAsync(_basket.SaleKey, ct).ConfigureAwait(false)).State;
						open = state is FiscalSaleState.InProgress or FiscalSaleState.Suspended or FiscalSaleState.Unknown;
					}
					if (open)
					{
						throw new FiscalException(FiscalErrorCode.ReceiptAlreadyOpen, "Açık Pavo satışı varken Z raporu alınamaz.", null);
					}
					_basket = null;
				}

				var zResult = await ZReportAsync(ct).ConfigureAwait(false);
				return await AttachZReportAsync(zResult).ConfigureAwait(false);
			}

			case GmpOperation.PrintInfoReceipt:
				throw new FiscalException(FiscalErrorCode.NotConfigured, "Pavo (VUK 507) bilgi fişi kullanmaz: müşteri bilgisi satışla gönderilir, belge cihazda e-Fatura/e-Arşiv olarak kesilir.", null);

			default:
				throw new FiscalException(FiscalErrorCode.InvalidState, $"Desteklenmeyen işlem: {operation.GetType().Name}.", null);
		}
	}

	protected override async Task<FiscalStatus> QueryStatusAsync(CancellationToken ct)
	{
		// A failed ping ends the call, so Connected is reported only after a successful ping, and
		// a receipt counts as open only while a submitted sale has no result.
		await SendAsync("/Ping", null, ct, false).ConfigureAwait(false);
		var basket = _basket;
		return new FiscalStatus
		{
			ConnectionState = FiscalConnectionState.Connected,
			CurrentZNo = _lastZNo,
			ReceiptOpen = basket != null && basket.Submitted && _completed == null,
			CashierLoggedIn = true,
			Timestamp = Now,
		};
	}

	private async Task<FiscalResult> ReportAsync(string type, CancellationToken ct)
	{
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var sentAt = Now;
		try
		{
			await SendAsync("/CreateReport", new JsonObject { ["ReportType"] = type }, cts.Token, false).ConfigureAwait(false);
		}
		catch (PavoApiException ex)
		{
			// Device errors and transient failures both surface as FiscalException, the latter as
			// a lost connection.
			throw ex.ToFiscal();
		}
		catch (FiscalTransientException ex)
		{
			throw new FiscalException(FiscalErrorCode.ConnectionLost, ex.Message, ex);
		}

		// The new report is found in the X list: batches with a difference flag are skipped, those
		// created at least one minute before the request are dropped, and the highest BatchId
		// wins; a request at 10:00 accepts batches from 09:59. The lookup ignores the caller's
		// token once the request has been sent.
		var list = await ListReportsAsync("X", 0, CancellationToken.None).ConfigureAwait(false);
		var latest = list.Kind == ZListKind.Ok
			? list.Batches
				.Where(b => PavoProtocol.Str(b["DifferenceIndicator"]) != "Y")
				.Select(b => (Node: b, Created: ParseDate(PavoProtocol.Str(b["CreateDate"])), BatchId: PavoProtocol.Long(b["BatchId"]).GetValueOrDefault()))
				.Where(x => x.Created >= sentAt.AddMinutes(-1))
				.OrderByDescending(x => x.BatchId)
				.Select(x => x.Node)
				.FirstOrDefault()
			: null;

		var report = await ReportSummaryAsync(latest, false, 0).ConfigureAwait(false);
		var result = FiscalResult.Ok(Now) with { Report = report };
		// A missing summary still gives a successful result, but with a warning.
		return report != null
			? result
			: result with { Warnings = [XSummaryMissingText] };
	}
}
