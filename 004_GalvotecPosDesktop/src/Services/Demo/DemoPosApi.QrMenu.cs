using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Tüm API sözleşmelerini in-process olarak karşılar.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    #region QR menü
    public Task<QrMenuSettingsDto> UploadQrMenuLogoAsync(QrMenuImageUploadRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            _qrMenuLogo = DecodeImage(r);
            return _qrMenuSettings = _qrMenuSettings with { HasLogo = true };
        });

    /// <summary>
    /// The logo flag in the settings is reset together with the removal of the bytes.
    /// </summary>
    public Task DeleteQrMenuLogoAsync(CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.TakePayment); _qrMenuLogo = null; _qrMenuSettings = _qrMenuSettings with { HasLogo = false }; });

    public Task<byte[]?> GetQrMenuLogoAsync(CancellationToken ct = default) => Run(() => _qrMenuLogo);

    public Task<IReadOnlyList<QrMenuProductDto>> GetQrMenuProductsAsync(CancellationToken ct = default) =>
        Run<IReadOnlyList<QrMenuProductDto>>(() => _products.Keys.Select(id => BuildQrProduct(id)).ToList());

    public Task<QrMenuProductDto> SaveQrMenuProductAsync(Guid productId, QrMenuProductRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            // Every allergen and diet tag must be a key of the catalog; a single unknown key
            // rejects the whole request.
            if (r.Allergens.Any(a => !QrMenuCatalog.Allergens.ContainsKey(a))
                || r.DietTags.Any(d => !QrMenuCatalog.DietTags.ContainsKey(d)))
            {
                throw Err(Msg.Validation, Strings.QrMenuInvalidCatalogKey, HttpStatusCode.BadRequest);
            }
            // Called for its side effect of validating that the product exists before anything is
            // stored.
            BuildQrProduct(productId);
            // Tags are de-duplicated and sorted ordinally, so the same set of tags is always
            // stored the same way; nutrition values are passed through the same helpers used for
            // every save.
            _qrMenuProducts[productId] = r with
            {
                Allergens = r.Allergens.Distinct().Order(StringComparer.Ordinal).ToList(),
                DietTags = r.DietTags.Distinct().Order(StringComparer.Ordinal).ToList(),
                Protein = QrMenuNutrition.Macro(r.Protein),
                Carbs = QrMenuNutrition.Macro(r.Carbs),
                Fat = QrMenuNutrition.Macro(r.Fat),
                ServingGrams = QrMenuNutrition.Serving(r.ServingGrams)
            };
            return BuildQrProduct(productId);
        });

    public Task<QrMenuProductDto> SetQrMenuSoldOutAsync(Guid productId, bool soldOut, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            BuildQrProduct(productId);
            MarkAvailability(_products[productId], soldOut, CurrentUser().Name, Strings.QrMenuSoldOutNote);
            return BuildQrProduct(productId);
        });

    public Task<QrMenuProductDto> UploadQrMenuImageAsync(Guid productId, QrMenuImageUploadRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            BuildQrProduct(productId);
            _qrMenuImages[productId] = DecodeImage(r);
            return BuildQrProduct(productId);
        });

    public Task DeleteQrMenuImageAsync(Guid productId, CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.TakePayment); _qrMenuImages.Remove(productId); });

    public Task<byte[]?> GetQrMenuImageAsync(Guid productId, CancellationToken ct = default) =>
        Run(() => _qrMenuImages.GetValueOrDefault(productId));

    public Task<IReadOnlyList<QrMenuTableQrDto>> GetQrMenuTablesAsync(CancellationToken ct = default) =>
        Run<IReadOnlyList<QrMenuTableQrDto>>(() =>
            (from t in _tables.Values orderby t.AreaId, t.Name
             select TableQr(t))
            .ToList());

    private static byte[] DecodeImage(QrMenuImageUploadRequest r)
    {
        byte[] raw;
        // Malformed base64 is reported as an empty image instead of surfacing a FormatException.
        try { raw = Convert.FromBase64String(r.Base64); }
        catch (FormatException) { throw Err(Msg.Validation, Strings.QrMenuImageEmpty, HttpStatusCode.BadRequest); }
        // The image is limited to 307200 bytes (300 KiB) and a 1600 pixel bound; the checked bytes
        // are stored, not the raw upload.
        var check = QrImageSanitizer.Check(raw, r.ContentType, 307200, 1600);
        if (!check.Ok) throw Err(Msg.Validation, Strings.QrMenuImageInvalid + check.Error, HttpStatusCode.BadRequest);
        return check.Bytes!;
    }
    #endregion

    #region QR masa istekleri

    /// <summary>
    /// QR talebini simüle et.
    /// </summary>
    public QrTableRequestDto SimulateQrRequest(
        Guid tableId, QrTableRequestKind kind,
        IReadOnlyList<(Guid ProductId, int Quantity)>? lines = null, string? note = null)
    {
        // Everything runs under the shared lock, because this is called directly rather than
        // through the wrapper used by the API methods.
        lock (_lock)
        {
            var masa = _tables[tableId];
            var alanAdı = _demoAreas.GetValueOrDefault(masa.AreaId)?.Name;
            var r = new QrTableRequestRec
            {
                Id = Guid.NewGuid(),
                TableId = tableId,
                TableLabel = alanAdı is null ? masa.Name : $"{alanAdı} · {masa.Name}",
                Kind = kind,
                CreatedAt = DateTimeOffset.Now,
                Note = note
            };
            foreach (var (productId, quantity) in lines ?? Array.Empty<(Guid, int)>())
            {
                // An unknown product id throws from the dictionary indexer, and the whole request
                // is abandoned before it is added to the list.
                var urun = _products[productId];
                // The first portion's price is used when the product has portions; otherwise the
                // product price applies.
                var portion = urun.Portions.FirstOrDefault();
                r.Lines.Add(new QrTableRequestLineDto(
                    urun.Id, urun.Name, portion?.Name, Array.Empty<string>(), quantity, null,
                    (portion?.Price ?? urun.Price)));
            }
            // Only order requests carry a total; it is the sum of unit price times quantity, e.g.
            // 2 × 45 + 1 × 30 = 120. Other kinds get null.
            r.Total = kind == QrTableRequestKind.Order
                ? r.Lines.Sum(l => l.UnitPrice * l.Quantity)
                : null;

            _qrRequests.Add(r);
            // Garson çağırma bildirim DEĞİL, masanın üstünde bekleyen bir istektir.
            if (kind == QrTableRequestKind.Waiter)
            {
                var masaSatırı = FindOpenOrderForTable(tableId);
                // A waiter call flags the open check on the table and adds a note; with no open
                // check, only the request itself is recorded.
                if (masaSatırı is not null) { masaSatırı.WaiterCalled = true; RaiseOrderChanged(masaSatırı, Strings.QrWaiterNote); }
            }
            // The notification is raised while still inside the lock, after the request is already
            // in the list.
            _realtime?.RaiseTableRequest(ToEvent(r), true);
            return ToDto(r);
        }
    }

    public Task<IReadOnlyList<QrTableRequestDto>> GetQrRequestsAsync(CancellationToken ct = default) =>
        Run<IReadOnlyList<QrTableRequestDto>>(() => _qrRequests.Where(r => r.Status == QrTableRequestStatus.Pending)
            .OrderBy(r => r.CreatedAt).Select(r => ToDto(r)).ToList());

    public Task<QrTableRequestDto> AcceptQrRequestAsync(Guid id, QrRequestAcceptRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.OrderCreate);
            var user = CurrentUser();
            var r = GetOpenRequest(id);
            if (r.Kind != QrTableRequestKind.Order) throw Err(Msg.Validation, Strings.QrRequestNotMenu, HttpStatusCode.BadRequest);
            // The request must carry a table id that still exists in the table map; a request with
            // no table, or one whose table has since been removed, cannot become an order.
            if (r.TableId is var tableId && !_tables.ContainsKey(tableId))
                throw Err(Msg.Validation, Strings.QrRequestNoTable, HttpStatusCode.BadRequest);

            // Açık adisyonu bul, yoksa aç.
            var acik = FindOpenOrderForTable(tableId);
            // With no open check on the table, a new dine-in check is opened; the order number
            // comes from incrementing the shared counter, so every accepted request that opens a
            // check consumes one number.
            if (acik is null)
            {
                var satir = _tables[tableId];
                // The table row's link to its previous check is cleared before the new check is
                // registered.
                satir.ActiveOrder = null;
                acik = new DemoOrder
                {
                    Id = Guid.NewGuid(),
                    Number = ++_lastOrderNumber,
                    BusinessDate = _today,
                    Type = OrderType.DineIn,
                    Status = OrderStatus.Open,
                    TableId = tableId,
                    TableName = satir.Name,
                    Source = r.Note is null ? Strings.QrMenuSource : Strings.QrMenuTag + r.Note,
                    CreatedById = user.Id,
                    CreatedByName = user.Name,
                    CreatedAt = DateTimeOffset.Now,
                    UpdatedAt = DateTimeOffset.Now
                };
                _orders[acik.Id] = acik;
            }

            var satirlar = r.Lines.Select(l => BuildLine(new AddLineRequest
            {
                ProductId = l.ProductId,
                PortionId = _products[l.ProductId].Portions.FirstOrDefault(x => x.Name == l.PortionName)?.Id,
                Quantity = l.Quantity,
                Note = l.Note
            }, user)).ToList();
            acik.Lines.AddRange(satirlar);

            // Only the lines added by this request are sent to the kitchen, not lines already on
            // the check.
            if (request.SendToKitchen) EmitTicket(acik, satirlar, KitchenTicketKind.New);
            // A pending waiter call on the table is cleared here, because accepting an order
            // supersedes it.
            acik.WaiterCalled = false; // garson çağrısı bekliyordu; artık bir sipariş var.
            // If the check already held lines before this request, the added lines are fewer than
            // the total, so the note records a partial addition rather than a fresh QR order.
            RaiseOrderChanged(acik, satirlar.Count == acik.Lines.Count ? Strings.QrMenuNote : Strings.QrPartialNote);

            SetStatus(r, QrTableRequestStatus.Accepted, user.Name);
            r.OrderId = acik.Id;
            return ToDto(r);
        });

    public Task<QrTableRequestDto> RejectQrRequestAsync(Guid id, QrRequestRejectRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.OrderCreate);
            var r = GetOpenRequest(id);
            // Türüne göre doğru "bitti" durumu: sipariş REDDEDİLMİŞ, çağrı KAPANMIŞ sayılır.
            SetStatus(r, r.Kind == QrTableRequestKind.Order ? QrTableRequestStatus.Rejected : QrTableRequestStatus.Done, CurrentUser().Name);
            // A blank or whitespace-only reason is stored as null; any other reason is trimmed.
            r.RejectReason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
            return ToDto(r);
        });

    public Task<QrTableRequestDto> MarkQrRequestSeenAsync(Guid id, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.OrderCreate);
            var r = GetOpenRequest(id);
            // Menu orders must be accepted or rejected explicitly; only non-order requests can be
            // closed by marking them seen.
            if (r.Kind == QrTableRequestKind.Order)
                throw Err(Msg.Validation, Strings.QrRequestNotSilentOnly, HttpStatusCode.BadRequest);
            SetStatus(r, QrTableRequestStatus.Done, CurrentUser().Name);
            return ToDto(r);
        });
    #endregion

    #region QR talep ayarları

    public Task<QrRequestSettingsDto> GetQrRequestSettingsAsync(CancellationToken ct = default) =>
        Run<QrRequestSettingsDto>(() => _qrRequestSettings);

    public Task<QrRequestSettingsDto> SaveQrRequestSettingsAsync(QrRequestSettingsRequest r, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            // Sunucudaki kurala uyuyoruz: açılış ile kapanış ikisi birlikte dolu ya da ikisi birlikte boş.
            if ((r.OpenFrom is null) != (r.OpenTo is null))
                throw new ApiException(HttpStatusCode.BadRequest, Msg.Validation, Strings.QrRequestOpenHoursIncomplete);
            _qrRequestSettings = new QrRequestSettingsDto
            {
                WaiterCall = r.WaiterCall,
                Bill = r.Bill,
                Ordering = r.Ordering,
                OrderApprovalRequired = r.OrderApprovalRequired,
                OpenFrom = r.OpenFrom,
                OpenTo = r.OpenTo
            };
            // The relay flag is computed on each save and is not kept in the stored settings.
            return _qrRequestSettings with { RelayActive = _qrMenuSettings.Enabled && QrCloudOnline };
        });
    #endregion

    #region QR görsel bölümleri

    public Task<IReadOnlyList<QrMenuCategoryDto>> GetQrMenuCategoriesAsync(CancellationToken ct = default) =>
        Run<IReadOnlyList<QrMenuCategoryDto>>(() => _categories.Keys.Select(ToQrCategory).ToList());

    public Task<QrMenuCategoryDto> UploadQrMenuCategoryImageAsync(Guid categoryId, QrMenuCategoryImageRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            GetUser(Permission.TakePayment);
            // The category must exist before an image can be stored for it.
            if (!_categories.ContainsKey(categoryId)) throw Err(Msg.NotFound, Strings.QrMenuCategoryNotFound, HttpStatusCode.NotFound);
            // Unlike DecodeImage, malformed base64 here is not caught, so it throws
            // FormatException instead of a validation error.
            var kontrol = QrImageSanitizer.Check(Convert.FromBase64String(request.Base64), request.ContentType, 307200, 1600);
            if (!kontrol.Ok) throw new ApiException(HttpStatusCode.BadRequest, Msg.Validation, Strings.QrMenuImageInvalid + kontrol.Error + ".");
            _qrCategoryImages[categoryId] = kontrol.Bytes!;
            return ToQrCategory(categoryId);
        });

    public Task DeleteQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default) =>
        Run(() => { GetUser(Permission.TakePayment); _qrCategoryImages.Remove(categoryId); });

    public Task<byte[]?> GetQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default) =>
        Run<byte[]?>(() => _qrCategoryImages.TryGetValue(categoryId, out var b) ? b : null);
    #endregion
}
