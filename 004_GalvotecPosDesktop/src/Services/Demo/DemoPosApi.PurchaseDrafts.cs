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
        get => _qrCloudOnline;
        set => _qrCloudOnline = value;
    }

    #region Satın Alma Taslakları (demo)

    /// <summary>
    ///   Yalnız beklemedeki ya da teslim alınmış taslak düzenlenebilir / işlenebilir.
    /// </summary>
    private static void EnsureDraftEditable(DemoPurchaseDraft draft)
    {
        var status = draft.Status;
        if (status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open
            && status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received)
        {
            throw Err(baa.gaz.asj(), baa.gaz.aUW(), HttpStatusCode.UnprocessableEntity);
        }
    }

    /// <summary>
    ///   Yalnız etkin taslak iptal edilebilir.
    /// </summary>
    private static void EnsureDraftActive(DemoPurchaseDraft draft)
    {
        if (!draft.IsActive)
        {
            throw Err(baa.gaz.asj(), baa.gaz.aUw(), HttpStatusCode.UnprocessableEntity);
        }
    }

    public Task<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>> CreatePurchaseDraftsAsync(Galvotec.Pos.Contracts.Purchasing.CreatePurchaseDraftsRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        return Run<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>>(() => ApplyIdempotent<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>>(idem, baa.gaz.BLF(), () =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            // An empty line list is refused before any draft is created.
            if (request.Lines.Count == 0)
            {
                throw Err(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            // With no warehouse given, the default warehouse is used; a given id goes through d,
            // which returns the warehouse actually stored.
            var warehouseId = request.WarehouseId is { } requestedWarehouseId ? Wh(requestedWarehouseId).Id : DefaultWarehouseId;
            var createdBy = CurrentUser().Name;
            var result = new List<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto>();
            // Lines are grouped by supplier id, and lines with no id by their cleaned supplier
            // name, so one call can create several drafts, one per group.
            foreach (var group in request.Lines.GroupBy(l => (l.SupplierId, l.SupplierId is null ? Clean(l.SupplierName) ?? baa.gaz.pX() : baa.gaz.pX())))
            {
                // A supplier id unknown to the demo store raises NotFound and stops the whole
                // request; a name-only group with an empty name gets a null supplier name.
                var supplierName = group.Key.Item1 is { } supplierId
                    ? (_suppliers.TryGetValue(supplierId, out var supplier) ? supplier.Item1.Name : throw Err(baa.gaz.aIm(), baa.gaz.BLG(), HttpStatusCode.NotFound))
                    : (group.Key.Item2.Length != 0 ? group.Key.Item2 : null);
                // A supplier-specific lead time wins over the default; for example a default of 3
                // with a supplier value of 5 gives an expected date five days after the draft
                // date.
                var leadTimeDays = group.Key.Item1 is { } leadSupplierId && _supplierLeadTimes.TryGetValue(leadSupplierId, out var supplierLeadTime) ? supplierLeadTime : _defaultLeadTimeDays;
                var draft = new DemoPurchaseDraft()
                {
                    Number = ++_lastDraftNumber,
                    BusinessDate = _today,
                    CreatedBy = createdBy,
                    WarehouseId = warehouseId,
                    SupplierId = group.Key.Item1,
                    SupplierName = supplierName,
                    Notes = Clean(request.Note),
                    DueDate = _today.AddDays(leadTimeDays)
                };
                // Line numbers restart at 1 for each draft.
                var lineNo = 0;
                foreach (var line in group)
                {
                    draft.Lines.Add(Line(++lineNo, line));
                }
                _purchaseDrafts.Add(draft);
                result.Add(Dto(draft));
            }
            return result;
        }));
    }

    public Task<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto>> GetPurchaseDraftsAsync(Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus? status = null, CancellationToken ct = default)
    {
        return Run<IReadOnlyList<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto>>(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockView, null, false, false);
            // Newest first by CreatedAt, with Number breaking ties; net and gross totals are rounded only
            // after summing the lines.
            return _purchaseDrafts.Where(d => !status.HasValue || d.Status == status.Value).OrderByDescending(d => d.CreatedAt).ThenByDescending(d => d.Number)
                .Select(d => new Galvotec.Pos.Contracts.Purchasing.PurchaseDraftSummaryDto(d.Id, d.Code, d.Status, d.BusinessDate, d.CreatedAt, d.CreatedBy, d.SupplierName, _warehouses.GetValueOrDefault(d.WarehouseId ?? Guid.Empty)?.Name, d.Lines.Count,
                    Money.Round(d.Lines.Sum(l => l.NetAmount)), d.InvoiceNo, d.SlipNo, d.SentAt, d.ReceivedAt, d.DueDate,
                    Money.Round(d.Lines.Sum(l => l.NetAmount + l.VatAmount)))).ToList();
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> GetPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockView, null, false, false);
            return Dto(Draft(id));
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> UpdatePurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.UpdatePurchaseDraftRequest request, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            // Only a waiting or received draft passes; the line list is then replaced as a whole
            // and renumbered from 1.
            var draft = Draft(id);
            EnsureDraftEditable(draft);
            if (request.Lines.Count == 0)
            {
                throw Err(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            draft.WarehouseId = Wh(request.WarehouseId).Id;
            draft.SupplierId = request.SupplierId;
            // A known supplier id takes its stored name; otherwise the cleaned name from the
            // request is used, even when an id is given.
            draft.SupplierName = request.SupplierId is { } supplierId && _suppliers.TryGetValue(supplierId, out var supplier) ? supplier.Dto.Name : Clean(request.SupplierName);
            draft.Notes = Clean(request.Note);
            draft.DueDate = request.ExpectedDate;
            var no = 0;
            draft.Lines = request.Lines.Select(l => Line(++no, l)).ToList();
            return Dto(draft);
        });
    }

    public async Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> PostPurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.PostPurchaseDraftRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // The draft is checked and turned into a purchase request first; nothing on the draft
        // changes in this step.
        var purchase = await Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = Draft(id);
            EnsureDraftEditable(draft);
            if (draft.Lines.Count == 0)
            {
                throw Err(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            return new Galvotec.Pos.Contracts.Inventory.PurchaseRequest { WarehouseId = draft.WarehouseId ?? DefaultWarehouseId, SupplierId = draft.SupplierId, SupplierName = draft.SupplierName, InvoiceNo = request.InvoiceNo, InvoiceDate = request.InvoiceDate, Note = request.Note ?? draft.Notes, Lines = draft.Lines.Select(l => new Galvotec.Pos.Contracts.Inventory.StockDocumentLineRequest { StockItemId = l.StockItemId, Quantity = l.Quantity, Unit = l.Unit, ConversionId = l.ConversionId, UnitPrice = l.UnitPrice, VatRate = l.VatRate }).ToList() };
        });
        // The same idempotency token is passed on, so a repeated post with that token reaches the
        // purchase call with it again.
        var document = await CreatePurchaseAsync(purchase, idem, ct);
        // Status and stock fields change only after the purchase document has been created; if it
        // fails the draft stays editable.
        return await Run(() => Dto(ChangeDraft(id, draft =>
        {
            draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Posted;
            draft.SlipNo = Clean(request.InvoiceNo) ?? string.Empty;
            draft.PostedDocumentId = document.Id; draft.PostedAt = DateTimeOffset.Now;
            draft.PostedWarehouseId = DefaultWarehouseId;
            // InvoiceNo is assigned twice in a row; only the second value, the slip number, is kept.
            draft.InvoiceNo = document.Code;
            draft.InvoiceNo = document.InvoiceNo;
        })));
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> CancelPurchaseDraftAsync(Guid id, Galvotec.Pos.Contracts.Purchasing.CancelPurchaseDraftRequest request, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = Draft(id);
            // Cancelling checks only IsActive, not the status, so any draft that is still active
            // can be cancelled.
            EnsureDraftActive(draft);
            draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Cancelled;
            draft.CancelReason = Clean(request.Reason);
            return Dto(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> SendPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = Draft(id);
            // Sending is allowed only from Wait, and only with at least one line.
            if (draft.Status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open)
            {
                throw Err(baa.gaz.asj(), baa.gaz.BLH(), HttpStatusCode.UnprocessableEntity);
            }
            if (draft.Lines.Count == 0)
            {
                throw Err(baa.gaz.asG(), baa.gaz.BLf(), HttpStatusCode.UnprocessableEntity);
            }
            draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent;
            // The sent time is stamped here and cleared again by a revert.
            draft.SentAt = DateTimeOffset.Now;
            return Dto(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> ReceivePurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = Draft(id);
            // Receiving is allowed only from Sent.
            if (draft.Status != Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent)
            {
                throw Err(baa.gaz.asj(), baa.gaz.BLh(), HttpStatusCode.UnprocessableEntity);
            }
            draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received;
            draft.ReceivedAt = DateTimeOffset.Now;
            return Dto(draft);
        });
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseDraftDto> RevertPurchaseDraftAsync(Guid id, CancellationToken ct = default)
    {
        return Run(() =>
        {
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, false, false);
            var draft = Draft(id);
            // A revert steps back one stage at a time, Received to Sent and Sent to Wait, clearing
            // that stage's time stamp; every other status is refused.
            switch (draft.Status)
            {
                case Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent:
                    draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Open;
                    draft.SentAt = null;
                    break;
                case Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Received:
                    draft.Status = Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus.Sent;
                    draft.ReceivedAt = null;
                    break;
                default:
                    throw Err(baa.gaz.asj(), baa.gaz.BLI(), HttpStatusCode.UnprocessableEntity);
            }
            return Dto(draft);
        });
    }

    #endregion

    private Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto CreatePurchaseAssistantSettings()
    {
        // Supplier lead times are returned sorted by supplier name.
        return new Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto(_defaultLeadTimeDays, _defaultCoverageDays, _serviceLevelPercent, _includeWasteInDemand, Galvotec.Pos.Core.Inventory.Forecast.ForecastMath.ZScore(_serviceLevelPercent),
            _supplierLeadTimes.Select(entry => LeadTimeRow(entry)).OrderBy(x => x.SupplierName).ToList());
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto> GetPurchaseAssistantSettingsAsync(CancellationToken ct = default)
    {
        return Run<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto>(GetPurchaseAssistantSettings);
    }

    public Task<Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsDto> SavePurchaseAssistantSettingsAsync(Galvotec.Pos.Contracts.Purchasing.PurchaseAssistantSettingsRequest request, CancellationToken ct = default)
    {
        return Run(() =>
        {
            // This permission check passes true where the other purchase calls pass false.
            RequirePermission(Galvotec.Pos.Contracts.Permission.StockManage, null, true, false);
            // Allowed ranges: lead time 0 to 60 days, coverage 1 to 90 days, service level 80 to
            // 99.5 percent; a value outside any of them rejects the whole request.
            if (request.DefaultLeadTimeDays < 0 || request.DefaultLeadTimeDays > 60
                || request.DefaultCoverageDays < 1 || request.DefaultCoverageDays > 90
                || request.ServiceLevelPercent < 80m || request.ServiceLevelPercent > 99.5m)
            {
                throw Err(baa.gaz.Qj(), baa.gaz.BLi(), HttpStatusCode.BadRequest);
            }
            _defaultLeadTimeDays = request.DefaultLeadTimeDays;
            _defaultCoverageDays = request.DefaultCoverageDays;
            _serviceLevelPercent = request.ServiceLevelPercent;
            _includeWasteInDemand = request.IncludeWasteInDemand;
            // Supplier lead times are replaced, not merged; a duplicate supplier id in the request
            // keeps its last value.
            _supplierLeadTimes.Clear();
            foreach (var leadTime in request.SupplierLeadTimes)
            {
                _supplierLeadTimes[leadTime.SupplierId] = leadTime.LeadTimeDays;
            }
            return CreatePurchaseAssistantSettings();
        });
    }

    #region QR Menü + Dijital Menü Tahtası (demo)

    private Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto CreateQrMenuStatus()
    {
        var slugValid = Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsValid(_qrMenuSettings.Slug);
        var menuProducts = _products.Values.Where(Listed).ToList();
        // States are checked in order: disabled, then an invalid slug, then the cloud being
        // offline; only when all pass is the menu published.
        var state = !_qrMenuSettings.Enabled
            ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Off
            : !slugValid
                ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.NotConfigured
                : !QrCloudOnline
                    ? Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Offline
                    : Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published;
        // The first time the menu is seen as published, the current time is kept as the publish
        // time and reused until the settings are saved again.
        if (state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published && _qrMenuPublishedAt is null)
        {
            _qrMenuPublishedAt = DateTimeOffset.Now;
        }
        return new Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto
        {
            ModuleEnabled = true,
            Enabled = _qrMenuSettings.Enabled,
            Slug = slugValid ? _qrMenuSettings.Slug : null,
            MenuUrl = slugValid
                ? Galvotec.Pos.Contracts.QrMenu.QrMenuUrls.Menu(baa.gaz.aUX(), _qrMenuSettings.Slug)
                : null,
            PublicBaseUrl = baa.gaz.aUX(),
            CloudReady = QrCloudOnline,
            State = state,
            PublishedVersion = state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published
                ? baa.gaz.yN()
                : null,
            LastPublishedAt = state == Galvotec.Pos.Contracts.QrMenu.QrMenuPublishState.Published ? _qrMenuPublishedAt : null,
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
        Run<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto>(CreateQrMenuStatus);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto> PublishQrMenuAsync(CancellationToken ct = default) =>
        Run<Galvotec.Pos.Contracts.QrMenu.QrMenuStatusDto>(AcceptQrMenu);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto> GetQrMenuSettingsAsync(CancellationToken ct = default) =>
        Run<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto>(GetQrMenuSettings);

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto> SaveQrMenuSettingsAsync(Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Galvotec.Pos.Contracts.Permission.ManageMenu, null, false);
            // The slug is trimmed and lowercased before it is checked and stored.
            var slug = r.Slug.Trim().ToLowerInvariant();
            if (!Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsValid(slug))
            {
                throw Err(baa.gaz.Qj(), baa.gaz.BLJ(), HttpStatusCode.BadRequest);
            }
            if (Galvotec.Pos.Contracts.QrMenu.QrMenuSlug.IsReserved(slug))
            {
                throw Err(baa.gaz.Qj(), baa.gaz.BLj(), HttpStatusCode.BadRequest);
            }
            if (!Galvotec.Pos.Contracts.QrMenu.QrMenuThemes.IsValid(r.Theme))
            {
                throw Err(baa.gaz.Qj(), baa.gaz.BLK(), HttpStatusCode.BadRequest);
            }
            _qrMenuSettings = new Galvotec.Pos.Contracts.QrMenu.QrMenuSettingsDto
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
                HasLogo = _qrMenuLogo is not null
            };
            // Saving the settings clears the publish time, so the next published status records a
            // fresh one.
            _qrMenuPublishedAt = null;
            return _qrMenuSettings;
        });

    public Task<Galvotec.Pos.Contracts.QrMenu.QrMenuSlugCheckDto> CheckQrMenuSlugAsync(string slug, CancellationToken ct = default) =>
        Run(() =>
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
