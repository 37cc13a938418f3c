using A;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    ///   Demo bulut çevrimiçi ise true.
    /// </summary>
    public bool QrCloudOnline
    {
        get => yqg;
        set => yqg = value;
    }

    #region Satın Alma Taslakları (demo)

    /// <summary>
    ///   Yalnız beklemedeki ya da teslim alınmış taslak düzenlenebilir / işlenebilir.
    /// </summary>
    private static void EnsureDraftEditable(elc draft)
    {
        var status = draft.ywi;
        if (status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open
            && status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received)
        {
            throw A(baa.gaz.asj(), baa.gaz.aUW(), HttpStatusCode.UnprocessableEntity);
        }
    }

    /// <summary>
    ///   Yalnız etkin taslak iptal edilebilir.
    /// </summary>
    private static void EnsureDraftActive(elc draft)
    {
        if (!draft.IsActive)
        {
            throw A(baa.gaz.asj(), baa.gaz.aUw(), HttpStatusCode.UnprocessableEntity);
        }
    }

    public Task<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>> CreatePurchaseDraftsAsync(Galvotec.Pos.Contracts.Purchasing.CreatePurchaseDraftsRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        return A<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>>(() => A<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>>(idem, baa.gaz.BLF(), () =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            // An empty line list is refused before any draft is created.
            if (request.Lines.Count == 0)
            {
                throw A(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            // With no warehouse given, the default warehouse is used; a given id goes through d,
            // which returns the warehouse actually stored.
            var warehouseId = request.WarehouseId is { } requestedWarehouseId ? d(requestedWarehouseId).Id : DefaultWarehouseId;
            var createdBy = i().yyb;
            var result = new List<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>();
            // Lines are grouped by supplier id, and lines with no id by their cleaned supplier
            // name, so one call can create several drafts, one per group.
            foreach (var group in request.Lines.GroupBy(l => (l.SupplierId, l.SupplierId is null ? Clean(l.SupplierName) ?? baa.gaz.pX() : baa.gaz.pX())))
            {
                // A supplier id unknown to the demo store raises NotFound and stops the whole
                // request; a name-only group with an empty name gets a null supplier name.
                var supplierName = group.Key.Item1 is { } supplierId
                    ? (ynl.TryGetValue(supplierId, out var supplier) ? supplier.Item1.Name : throw A(baa.gaz.aIm(), baa.gaz.BLG(), HttpStatusCode.NotFound))
                    : (group.Key.Item2.Length != 0 ? group.Key.Item2 : null);
                // A supplier-specific lead time wins over the default; for example a default of 3
                // with a supplier value of 5 gives an expected date five days after the draft
                // date.
                var leadTimeDays = group.Key.Item1 is { } leadSupplierId && ypz.TryGetValue(leadSupplierId, out var supplierLeadTime) ? supplierLeadTime : ypv;
                var draft = new elc()
                {
                    ywh = ++ypu,
                    ywj = ykq,
                    ywl = createdBy,
                    a = warehouseId,
                    ywm = group.Key.Item1,
                    ywn = supplierName,
                    B = Clean(request.Note),
                    ywo = ykq.AddDays(leadTimeDays)
                };
                // Line numbers restart at 1 for each draft.
                var lineNo = 0;
                foreach (var line in group)
                {
                    draft.ywt.Add(A(++lineNo, line));
                }
                ypt.Add(draft);
                result.Add(A(draft));
            }
            return result;
        }));
    }

    public Task<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto>> GetPurchaseDraftsAsync(Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus? status = null, CancellationToken ct = default)
    {
        return A<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto>>(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockView, null, false, false);
            // Newest first by ywk, with ywh breaking ties; net and gross totals are rounded only
            // after summing the lines.
            return ypt.Where(d => !status.HasValue || d.ywi == status.Value).OrderByDescending(d => d.ywk).ThenByDescending(d => d.ywh)
                .Select(d => new Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto(d.A, d.Code, d.ywi, d.ywj, d.ywk, d.ywl, d.ywn, ynk.GetValueOrDefault(d.a ?? Guid.Empty)?.Name, d.ywt.Count,
                    Money.Round(d.ywt.Sum(l => l.NetAmount)), d.b, d.SlipNo, d.ywr, d.yws, d.ywo,
                    Money.Round(d.ywt.Sum(l => l.NetAmount + l.VatAmount)))).ToList();
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> GetPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockView, null, false, false);
            return A(h(id));
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> UpdatePurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.UpdatePurchaseDraftRequest request, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            // Only a waiting or received draft passes; the line list is then replaced as a whole
            // and renumbered from 1.
            var draft = h(id);
            EnsureDraftEditable(draft);
            if (request.Lines.Count == 0)
            {
                throw A(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            draft.a = d(request.WarehouseId).Id;
            draft.ywm = request.SupplierId;
            // A known supplier id takes its stored name; otherwise the cleaned name from the
            // request is used, even when an id is given.
            draft.ywn = request.SupplierId is { } supplierId && ynl.TryGetValue(supplierId, out var supplier) ? supplier.Dto.Name : Clean(request.SupplierName);
            draft.B = Clean(request.Note);
            draft.ywo = request.ExpectedDate;
            var no = 0;
            draft.ywt = request.Lines.Select(l => A(++no, l)).ToList();
            return A(draft);
        });
    }

    public async Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> PostPurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.PostPurchaseDraftRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // The draft is checked and turned into a purchase request first; nothing on the draft
        // changes in this step.
        var purchase = await A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = h(id);
            EnsureDraftEditable(draft);
            if (draft.ywt.Count == 0)
            {
                throw A(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            return new Galvotec.Pos.Contracts.Inventory.PurchaseRequest { WarehouseId = draft.a ?? DefaultWarehouseId, SupplierId = draft.ywm, SupplierName = draft.ywn, InvoiceNo = request.InvoiceNo, InvoiceDate = request.InvoiceDate, Note = request.Note ?? draft.B, Lines = draft.ywt.Select(l => new Galvotec.Pos.Contracts.Inventory.StockDocumentLineRequest { StockItemId = l.StockItemId, Quantity = l.Quantity, Unit = l.Unit, ConversionId = l.ConversionId, UnitPrice = l.UnitPrice, VatRate = l.VatRate }).ToList() };
        });
        // The same idempotency token is passed on, so a repeated post with that token reaches the
        // purchase call with it again.
        var document = await CreatePurchaseAsync(purchase, idem, ct);
        // Status and stock fields change only after the purchase document has been created; if it
        // fails the draft stays editable.
        return await A(() => A(B(id, draft =>
        {
            draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Posted;
            draft.SlipNo = Clean(request.InvoiceNo) ?? string.Empty;
            draft.PostedDocumentId = document.Id; draft.PostedAt = DateTimeOffset.Now;
            draft.yur = DefaultWarehouseId;
            // yus is assigned twice in a row; only the second value, the slip number, is kept.
            draft.yus = document.Code;
            draft.yus = document.InvoiceNo;
        })));
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> CancelPurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.CancelPurchaseDraftRequest request, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = h(id);
            // Cancelling checks only IsActive, not the status, so any draft that is still active
            // can be cancelled.
            EnsureDraftActive(draft);
            draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Cancelled;
            draft.C = Clean(request.Reason);
            return A(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> SendPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = h(id);
            // Sending is allowed only from Wait, and only with at least one line.
            if (draft.ywi != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open)
            {
                throw A(baa.gaz.asj(), baa.gaz.BLH(), HttpStatusCode.UnprocessableEntity);
            }
            if (draft.ywt.Count == 0)
            {
                throw A(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent;
            // The sent time is stamped here and cleared again by a revert.
            draft.ywr = DateTimeOffset.Now;
            return A(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> ReceivePurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = h(id);
            // Receiving is allowed only from Sent.
            if (draft.ywi != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent)
            {
                throw A(baa.gaz.asj(), baa.gaz.BLh(), HttpStatusCode.UnprocessableEntity);
            }
            draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received;
            draft.yws = DateTimeOffset.Now;
            return A(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> RevertPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = h(id);
            // A revert steps back one stage at a time, Received to Sent and Sent to Wait, clearing
            // that stage's time stamp; every other status is refused.
            switch (draft.ywi)
            {
                case Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent:
                    draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open;
                    draft.ywr = null;
                    break;
                case Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received:
                    draft.ywi = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent;
                    draft.yws = null;
                    break;
                default:
                    throw A(baa.gaz.asj(), baa.gaz.BLI(), HttpStatusCode.UnprocessableEntity);
            }
            return A(draft);
        });
    }

    #endregion

    private Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto CreatePurchaseAssistantSettings()
    {
        // Supplier lead times are returned sorted by supplier name.
        return new Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto(ypv, ypw, ypx, ypy, Galvotec.Pos.Core.Inventory.Forecast.ForecastMath.ZScore(ypx),
            ypz.Select(entry => A(entry)).OrderBy(x => x.SupplierName).ToList());
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto> GetPurchaseAssistantSettingsAsync(CancellationToken ct = default)
    {
        return A<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto>(BQ);
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto> SavePurchaseAssistantSettingsAsync(Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsRequest request, CancellationToken ct = default)
    {
        return A(() =>
        {
            // This permission check passes true where the other purchase calls pass false.
            A(Galvotec.Pos.Contracts.Permission.StockManage, null, true, false);
            // Allowed ranges: lead time 0 to 60 days, coverage 1 to 90 days, service level 80 to
            // 99.5 percent; a value outside any of them rejects the whole request.
            if (request.DefaultLeadTimeDays < 0 || request.DefaultLeadTimeDays > 60
                || request.DefaultCoverageDays < 1 || request.DefaultCoverageDays > 90
                || request.ServiceLevelPercent < 80m || request.ServiceLevelPercent > 99.5m)
            {
                throw A(baa.gaz.Qj(), baa.gaz.BLi(), HttpStatusCode.BadRequest);
            }
            ypv = request.DefaultLeadTimeDays;
            ypw = request.DefaultCoverageDays;
            ypx = request.ServiceLevelPercent;
            ypy = request.IncludeWasteInDemand;
            // Supplier lead times are replaced, not merged; a duplicate supplier id in the request
            // keeps its last value.
            ypz.Clear();
            foreach (var leadTime in request.SupplierLeadTimes)
            {
                ypz[leadTime.SupplierId] = leadTime.LeadTimeDays;
            }
            return CreatePurchaseAssistantSettings();
        });
    }

    #region QR Menü + Dijital Menü Tahtası (demo)

    private Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto CreateQrMenuStatus()
    {
        var slugValid = Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsValid(yqa.Slug);
        var menuProducts = yrg.Values.Where(Listed).ToList();
        // States are checked in order: disabled, then an invalid slug, then the cloud being
        // offline; only when all pass is the menu published.
        var state = !yqa.Enabled
            ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Off
            : !slugValid
                ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.NotConfigured
                : !QrCloudOnline
                    ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Offline
                    : Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published;
        // The first time the menu is seen as published, the current time is kept as the publish
        // time and reused until the settings are saved again.
        if (state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published && yqe is null)
        {
            yqe = DateTimeOffset.Now;
        }
        return new Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto
        {
            ModuleEnabled = true,
            Enabled = yqa.Enabled,
            Slug = slugValid ? yqa.Slug : null,
            MenuUrl = slugValid
                ? Galvotec.Pos.Contracts.QrMenu.QrMenuUrls.Menu(baa.gaz.aUX(), yqa.Slug)
                : null,
            PublicBaseUrl = baa.gaz.aUX(),
            CloudReady = QrCloudOnline,
            State = state,
            PublishedVersion = state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published
                ? baa.gaz.yN()
                : null,
            LastPublishedAt = state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published ? yqe : null,
            LastAttemptAt = DateTimeOffset.Now,
            LastError = state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Offline
                ? baa.gaz.aUx()
                : null,
            ProductCount = menuProducts.Count,
            ProductsWithPhoto = menuProducts.Count(HasPhoto),
            SoldOutCount = menuProducts.Count(d => d.SoldOutAt != null)
        };
    }

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto> GetQrMenuStatusAsync(CancellationToken ct = default) =>
        A<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto>(Bq);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto> PublishQrMenuAsync(CancellationToken ct = default) =>
        A<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto>(BR);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto> GetQrMenuSettingsAsync(CancellationToken ct = default) =>
        A<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto>(Br);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto> SaveQrMenuSettingsAsync(Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsRequest r, CancellationToken ct = default) =>
        A(() =>
        {
            A(Galvotec.Pos.Contracts.Permission.ManageMenu, null, false);
            // The slug is trimmed and lowercased before it is checked and stored.
            var slug = r.Slug.Trim().ToLowerInvariant();
            if (!Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsValid(slug))
            {
                throw A(baa.gaz.Qj(), baa.gaz.BLJ(), HttpStatusCode.BadRequest);
            }
            if (Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsReserved(slug))
            {
                throw A(baa.gaz.Qj(), baa.gaz.BLj(), HttpStatusCode.BadRequest);
            }
            if (!Galvotec.Pos.Contracts.QrMenu.QrMenuThemes.IsValid(r.Theme))
            {
                throw A(baa.gaz.Qj(), baa.gaz.BLK(), HttpStatusCode.BadRequest);
            }
            yqa = new Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto
            {
                Enabled = r.Enabled,
                Slug = slug,
                DisplayName = r.DisplayName.Trim(),
                Tagline = r.Tagline,
                TaglineEn = r.TaglineEn,
                Theme = r.Theme,
                PrimaryColor = r.PrimaryColor,
                EnglishEnabled = r.EnglishEnabled,
                DefaultLanguage = r.EnglishEnabled ? r.DefaultLanguage : baa.gaz.aQi(),
                Address = r.Address,
                City = r.City,
                Phone = r.Phone,
                ShowPrices = r.ShowPrices,
                HasLogo = yqd is not null
            };
            // Saving the settings clears the publish time, so the next published status records a
            // fresh one.
            yqe = null;
            return yqa;
        });

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto> CheckQrMenuSlugAsync(string slug, CancellationToken ct = default) =>
        A(() =>
        {
            // The check uses QrMenuSlug.Normalize, while saving uses Trim and ToLowerInvariant.
            var s = Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.Normalize(slug);
            if (!Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsValid(s))
            {
                return new Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto(s, false, null, baa.gaz.BLJ(), null);
            }
            if (Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsReserved(s))
            {
                // A reserved slug comes back with a suggested alternative built from it.
                return new Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto(s, false, false, baa.gaz.BLj(), s + baa.gaz.BLk());
            }
            // A slug ending in this suffix is valid but reported as taken, again with a
            // suggestion; every other valid slug is free.
            return !s.EndsWith(baa.gaz.BLL(), StringComparison.Ordinal)
                ? new Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto(s, true, true, null, null)
                : new Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto(s, true, false, baa.gaz.BLl(), s + baa.gaz.BLM());
        });

    #endregion
}
