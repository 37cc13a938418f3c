using System.Net;
using System.Net.Http;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public int FailRequestsBeforeCommit
    {
        get => _failRequestsBeforeCommit;
        set => _failRequestsBeforeCommit = value;
    }

    public List<string> ReceivedIdempotencyKeys => _receivedIdempotencyKeys;

    /// <summary>Gerçek yazma kesin bir kez gerçekleşen ödemelerin sayısı:
    /// aynı anahtarla tekrar gelen istek bunu artırmaz, kayıtlı yanıtı döndürür.</summary>
    public int IdempotentCommits
    {
        get => _idempotentCommits;
        private set => _idempotentCommits = value;
    }

    private T ApplyIdempotent<T>(
        IdempotencyToken? idem,
        string scope,
        Func<T> commit)
    {
        // Injected request failures come before any idempotency bookkeeping, so a failed attempt
        // never records its key and never commits; the retry that follows is handled as a first
        // attempt.
        if (FailRequestsBeforeCommit > 0)
        {
            FailRequestsBeforeCommit--;
            throw new HttpRequestException(
                "Sahte network ağ hatası (DemoPosApi.FailRequestsBeforeCommit).",
                null,
                HttpStatusCode.ServiceUnavailable);
        }

        if (idem is not null)
        {
            ReceivedIdempotencyKeys.Add(idem.Key);
            // The scope is part of the cache key, so the same idempotency key used by two
            // different operations caches two separate results.
            var cacheKey = scope + ":" + idem.Key;
            // On a repeat key the stored result is returned and commit is not called again, so
            // IdempotentCommits counts only real writes.
            if (_idempotentResponses.TryGetValue(cacheKey, out var prior))
            {
                idem.MarkReplayed();
                return (T)prior;
            }
            var res = commit();
            IdempotentCommits++;
            // The result is stored before the simulated response loss, so when
            // MaybeDropAfterCommit throws, the write has already happened and a retry with the
            // same key gets the cached result instead of a second commit.
            _idempotentResponses[cacheKey] = res!;
            MaybeDropAfterCommit();
            return res;
        }

        // Without a token, every call commits again, so a retry after a dropped response writes a
        // second time.
        var legacyRes = commit();
        IdempotentCommits++;
        MaybeDropAfterCommit();
        return legacyRes;
    }

    /// <summary>
    /// This simulates a response lost after the write: the state has changed, but the caller sees
    /// an HTTP 504 and cannot tell whether the payment went through.
    /// </summary>
    private void MaybeDropAfterCommit()
    {
        // A value of zero or less turns the simulation off; each positive count drops exactly one
        // response.
        if (DropResponsesAfterCommit <= 0)
        {
            return;
        }

        DropResponsesAfterCommit--;
        throw new HttpRequestException(
            "Sahte network yanıt kaybı (DemoPosApi.DropResponsesAfterCommit, HTTP 504).",
            null,
            HttpStatusCode.GatewayTimeout);
    }

    public DemoFiscalScenario FiscalScenario
    {
        get => _fiscalScenario;
        set => _fiscalScenario = value;
    }

    public bool SimulatePaperLow
    {
        get => _simulatePaperLow;
        set => _simulatePaperLow = value;
    }

    public bool OrphanReceiptOpen
    {
        get => _orphanReceiptOpen;
        set => _orphanReceiptOpen = value;
    }

    public string? OrphanReceiptDeviceText
    {
        get => _orphanReceiptDeviceText;
        set => _orphanReceiptDeviceText = value;
    }

    private string OrphanReceiptMessage =>
        OrphanReceiptDeviceText ?? "Cihazda açık kalmış bir fiş var.";

    private (string? Msg, string? Hata) SimulateFiscalScenario(PaymentType type)
    {
        // An open orphan receipt overrides every other scenario and blocks payments of any type
        // until ResolveOpenReceiptAsync clears it.
        if (OrphanReceiptOpen)
        {
            return ("fiscal_open_receipt", OrphanReceiptMessage);
        }

        return FiscalScenario switch
        {
            DemoFiscalScenario.CardDeclined when type == PaymentType.CreditCard => ("card_declined", "Kart reddedildi."),
            DemoFiscalScenario.Busy => ("fiscal_busy", "Yazarkasa meşgul."),
            DemoFiscalScenario.RecoveryRequired when type == PaymentType.CreditCard => ("fiscal_recovery_required", "Ödeme sonucu belirsiz; kurtarma gerekiyor."),
            DemoFiscalScenario.Failed => ("fiscal_failed", "Yazarkasa işlemi başarısız oldu."),
            DemoFiscalScenario.NotConfigured => ("fiscal_not_configured", "Yazarkasa yapılandırılmamış."),
            DemoFiscalScenario.CustomerRequired => ("fiscal_failed", "Bu belge için müşteri bilgisi gerekli."),
            _ => (null, null),
        };
    }

    private void CloseOrder(DemoOrder o, string? receiptNo = null)
    {
        ApplyLines(o, o.Lines.Where(l => l.Status == LineStatus.Added), false);
        o.Status = OrderStatus.Closed;
        o.ClosedAt = DateTimeOffset.Now;
        // When no receipt number is given, one is built from the next fiscal day number and a
        // running counter, e.g. with _zReportCount = 4 and _receiptCounter = 7 it becomes "5-7". The counter only
        // advances on this path.
        o.ReceiptNo = receiptNo ?? $"{_zReportCount + 1}-{_receiptCounter++}";
        o.FiscalSeq = _zReportCount + 1;
        o.Printed = false;
        o.FiscalReviewPending = false;
        // A receipt number supplied from outside counts as already issued on the device, so no new
        // receipt is issued for it.
        if (receiptNo is null)
        {
            IssueReceipt(o);
        }

        // Invoice-type documents are never printed in demo mode, so closing such an order always
        // leaves a print error on it.
        if (o.FiscalDocumentType != FiscalDocumentType.Default)
        {
            o.FiscalPrintError = "Fatura demo modda yazdırılmadı.";
        }
    }

    public async Task<FiscalStatusDto> GetFiscalStatusAsync(CancellationToken ct = default)
    {
        if (FiscalStatusDelay > TimeSpan.Zero)
        {
            await Task.Delay(FiscalStatusDelay, ct);
        }

        FiscalStatusDto status = await GetDeviceFiscalStatusAsync();
        return ApplyStatusOverrides(status);
    }

    private Task<FiscalStatusDto> GetDeviceFiscalStatusAsync()
    {
        return RunAsync(BuildFiscalStatus);
    }

    public Task<FiscalReportDto> FiscalXReportAsync(CancellationToken ct = default)
    {
        return RunAsync(BuildXReport);
    }

    public Task<IReadOnlyList<FiscalReportDto>> GetFiscalReportsAsync(int take = 31, CancellationToken ct = default)
    {
        return RunAsync<IReadOnlyList<FiscalReportDto>>(delegate
        {
            EnsurePermission(Permission.ViewReports, null, false);
            // Reports are newest first. The number comes from the stored "Z<n>" label when it
            // parses; otherwise it counts down from _zReportCount by position, e.g. _zReportCount = 12 gives 12, 11,
            // 10.
            List<FiscalReportDto> list = _businessDays
                .OrderByDescending(d => d.Date)
                .Take(take)
                .Select((d, i) => BuildFiscalReport(
                    true,
                    int.TryParse(d.FiscalZReportNo?.TrimStart('Z'), out var result) ? result : _zReportCount - i,
                    _orders.Values.Where(o => o.Status == OrderStatus.Closed && o.BusinessDay == d.Date).ToList()))
                .ToList();
            // When no business day has been closed yet, a fixed sample Z report is returned so the
            // list is never empty.
            if (list.Count == 0)
            {
                list.Add(new FiscalReportDto(
                    true,
                    _zReportCount,
                    $"Z{_zReportCount}",
                    "Demo yazarkasa",
                    38,
                    1,
                    45m,
                    18640m,
                    1694.55m,
                    120m,
                    new FiscalVatTotalDto[]
                    {
                        new FiscalVatTotalDto(10m, 2, 17900m, 1627.27m),
                        new FiscalVatTotalDto(20m, 3, 740m, 123.33m)
                    },
                    new FiscalPaymentTotalDto[]
                    {
                        new FiscalPaymentTotalDto("Cash", "Nakit", 6220m),
                        new FiscalPaymentTotalDto("Card", "Kredi Kartı", 11480m),
                        new FiscalPaymentTotalDto("GiftCard", "Hediye Kartı", 940m)
                    },
                    DateTimeOffset.Now.Date.AddHours(-1)));
            }

            return list;
        });
    }

    private FiscalReportDto BuildFiscalReport(bool isZ, int no, IReadOnlyList<DemoOrder> orders)
    {
        decimal gross = orders.Sum(o => Calc(o).Total);
        List<FiscalVatTotalDto> vatTotals = orders
            .SelectMany(o => ToDto(o).TaxBreakdown)
            .GroupBy(t => t.RatePercent)
            .Select(g => new FiscalVatTotalDto(
                g.Key,
                g.Key == 10m ? 2 : g.Key == 20m ? 3 : 1,
                g.Sum(x => x.GrossAmount),
                g.Sum(x => x.TaxAmount)))
            .ToList();
        List<FiscalPaymentTotalDto> paymentTotals = orders
            .SelectMany(o => o.Payments.Where(p => !p.IsVoided))
            .GroupBy(p => p.Type)
            .Select(g => new FiscalPaymentTotalDto(g.Key.ToString(), DisplayNames.Of(g.Key), g.Sum(p => p.Amount)))
            .ToList();
        string? text = isZ ? $"Z{no}" : null;

        return new FiscalReportDto(
            isZ,
            no,
            text,
            "Demo yazarkasa",
            orders.Count,
            0,
            0m,
            gross,
            vatTotals.Sum(v => v.VatAmount),
            orders.Sum(o => Calc(o).Discount),
            vatTotals,
            paymentTotals,
            DateTimeOffset.Now);
    }

    public Task<OrderDto> ResolveFiscalRecoveryAsync(Guid orderId, ResolveFiscalRecoveryRequest r, string? approvalPin, CancellationToken ct = default)
    {
        return RunAsync(Resolve);

        OrderDto Resolve()
        {
            EnsurePermission(Permission.ManageSettings, approvalPin, true);
            DemoOrder o = GetOrder(orderId);
            if (!o.FiscalReviewPending)
            {
                throw ApiError("validation_failed", "Sipariş mali inceleme beklemiyor.", HttpStatusCode.UnprocessableEntity);
            }
            // A note must have at least 2 characters after trimming; notes that are only
            // whitespace are rejected.
            if (string.IsNullOrWhiteSpace(r.Note) || r.Note.Trim().Length < 2)
            {
                throw ApiError("note_required", "En az 2 karakterlik bir açıklama girin.", HttpStatusCode.BadRequest);
            }
            switch (r.Action)
            {
                case FiscalRecoveryAction.Dismissed:
                    {
                        DemoFiscalScenario scenario = FiscalScenario;
                        // While the simulated scenario is still failing, an order cannot be marked
                        // completed; the scenario has to be changed first.
                        if (scenario is DemoFiscalScenario.RecoveryRequired or DemoFiscalScenario.Failed)
                        {
                            throw ApiError("fiscal_recovery_required", "Senaryo hâlâ başarısız; tamamlandı olarak işaretlenemez.", HttpStatusCode.Conflict);
                        }

                        CloseOrder(o, null);
                        break;
                    }
                case FiscalRecoveryAction.CardRefunded:
#if false // CardRefunded stands for both branches of the earlier enum
                case FiscalRecoveryAction.CreateNewCapture:
#endif
                    // Only card payments that are not yet voided are voided. Cash and other
                    // payments stay, and they decide whether the order goes back to Open or to
                    // Draft.
                    for (int i = 0; i < o.Payments.Count; i++)
                    {
                        PaymentDto payment = o.Payments[i];
                        if (payment != null && !payment.IsVoided && payment.Type == PaymentType.CreditCard)
                        {
                            o.Payments[i] = payment with
                            {
                                IsVoided = true, VoidReason = "Mali kurtarma: " + r.Note
                            };
                        }
                    }

                    o.FiscalReviewPending = false;
                    o.Status = o.Payments.Any(p => !p.IsVoided) ? OrderStatus.Open : OrderStatus.Open;
                    break;
                case FiscalRecoveryAction.VoidRecorded:
                    if (string.IsNullOrWhiteSpace(r.ReceiptNo))
                    {
                        throw ApiError("validation_failed", "Fiş numarası gerekli.", HttpStatusCode.BadRequest);
                    }

                    // The operator's receipt number is used as given, so CloseOrder issues no new
                    // receipt and does not advance the counter.
                    CloseOrder(o, r.ReceiptNo.Trim());
                    break;
            }

            // This overwrites any earlier order note.
            o.Note = $"{r.Action}: {r.Note}";
            AddAudit(o, "fiscal-recovery");
            return ToDto(o);
        }
    }

    public Task<OpenReceiptResolutionDto> ResolveOpenReceiptAsync(ResolveOpenReceiptRequest r, string? approvalPin, CancellationToken ct = default)
    {
        return RunAsync(Resolve);

        OpenReceiptResolutionDto Resolve()
        {
            EnsurePermission(Permission.ManageSettings, approvalPin, true);
            if (string.IsNullOrWhiteSpace(r.Note) || r.Note.Trim().Length < 2)
            {
                throw ApiError("note_required", "En az 2 karakterlik bir açıklama girin.", HttpStatusCode.BadRequest);
            }

            if (!OrphanReceiptOpen)
            {
                return new OpenReceiptResolutionDto(false, "Açık fiş yok.", null);
            }

            // The orphan flag is cleared for every action. Only WaitForExistingCallback returns a
            // reference, and it takes a number from the same counter used for receipt numbers.
            OrphanReceiptOpen = false;
            if (r.Action != OpenReceiptAction.Close)
            {
                return new OpenReceiptResolutionDto(true, "Açık fiş kapatıldı.", null);
            }

            return new OpenReceiptResolutionDto(true, "Mevcut geri bildirim bekleniyor.", $"DEMO-{_receiptCounter++}");
        }
    }

    public Task<OrderDto> SetFiscalDocumentAsync(Guid orderId, FiscalDocumentRequest r, CancellationToken ct = default)
    {
        return RunAsync(delegate
        {
            EnsurePermission(Permission.TakePayment, null, false);
            DemoOrder o = GetOrder(orderId);
            EnsureModifiable(o);
            ApplyFiscalDocument(o, r);
            AddAudit(o, "fiscal-document");
            return ToDto(o);
        });
    }

    private static void ApplyFiscalDocument(DemoOrder o, FiscalDocumentRequest r)
    {
        if (r.DocumentType != FiscalDocumentType.Default)
        {
            if (!TaxIdValidator.IsValid(r.BuyerTaxId))
            {
                throw ApiError("validation_failed", "Geçersiz vergi numarası.", HttpStatusCode.BadRequest);
            }

            if (string.IsNullOrWhiteSpace(r.BuyerName))
            {
                throw ApiError("validation_failed", "Alıcı adı gerekli.", HttpStatusCode.BadRequest);
            }
        }

        o.FiscalDocumentType = r.DocumentType;
        o.FiscalBuyerName = ((r.DocumentType == FiscalDocumentType.Default) ? null : r.BuyerName?.Trim());
        // The tax ID is masked to its first and last two characters, e.g. "1234567890" becomes
        // "12******90". An ID shorter than 4 characters makes this throw.
        o.FiscalBuyerTaxId = ((r.DocumentType != FiscalDocumentType.Default && r.BuyerTaxId != null)
            ? r.BuyerTaxId[..2] + new string('*', r.BuyerTaxId.Length - 4) + r.BuyerTaxId[^2..]
            : null);
        o.FiscalPrintError = ((r.DocumentType == FiscalDocumentType.Default) ? null : "Belge henüz yazdırılmadı.");
    }

    public Task<OrderDto> ReopenOrderAsync(Guid orderId, string? approvalPin, CancellationToken ct = default)
    {
        return RunAsync(Reopen);

        OrderDto Reopen()
        {
            EnsurePermission(Permission.ReopenOrder, approvalPin, true);
            DemoOrder o = GetOrder(orderId);
            if (o.Status != OrderStatus.Closed)
            {
                throw ApiError("order_not_closed", "Yalnız kapalı siparişler yeniden açılabilir.", HttpStatusCode.UnprocessableEntity);
            }

            // An order with an issued fiscal receipt, or whose business day has already been
            // closed into a report, cannot be reopened, so closed reports stay unchanged.
            if (o.FiscalReceiptNo is not null)
            {
                throw ApiError("fiscal_receipt_issued", "Mali fişi kesilmiş sipariş yeniden açılamaz.", HttpStatusCode.Conflict);
            }

            if (_businessDays.Any(d => d.Date == o.BusinessDay))
            {
                throw ApiError("business_day_closed", "Siparişin iş günü kapatılmış.", HttpStatusCode.Conflict);
            }

            // Reopening clears the receipt and fiscal sequence but keeps the payments; any payment
            // that is not voided makes the order Open rather than Draft.
            o.Status = (o.Payments.Any(p => !p.IsVoided) ? OrderStatus.Open : OrderStatus.Open);
            o.ClosedAt = null;
            o.ReceiptNo = null;
            o.FiscalSeq = null;
            AddAudit(o, "reopened");
            return ToDto(o);
        }
    }

    public Task<OrderDto> PrintBillAsync(Guid orderId, CancellationToken ct = default)
    {
        return RunAsync(Print);

        OrderDto Print()
        {
            // Printing a bill needs an open session but no specific permission, and it does not
            // change the order.
            EnsureOpenSession();
            DemoOrder orderState = GetOrder(orderId);
            string title = "Adisyon";
            string kind = "bill";
            string body = $"Adisyon #{orderState.DisplayNo} · Masa {orderState.TableNo} · Toplam {Money.Format(ComputeTotals(orderState).Total, "TRY")}";
            PrintDocument(title, kind, body);
            return ToDto(orderState);
        }
    }
}
