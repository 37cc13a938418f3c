using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Realtime;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public int MenuBoardScreenQuota
    {
        get => _menuBoardScreenQuota;
        set => _menuBoardScreenQuota = value;
    }

    public bool MenuBoardOffline
    {
        get => _menuBoardOffline;
        set => _menuBoardOffline = value;
    }

    /// <summary>
    /// Marks the menu board as starting empty and clears all five of its collections.
    /// </summary>
    public void MenuBoardStartEmpty()
    {
        _menuBoardSeeded = true;
        _boardScreens.Clear();
        _boardPlaylists.Clear();
        _boardSchedules.Clear();
        _boardMedia.Clear();
        _boardGroups.Clear();
    }

    public Func<DateTimeOffset> MenuBoardNow
    {
        get => _menuBoardNow;
        set => _menuBoardNow = value;
    }

    private void ApplyMenuPayload(MenuPackagePayload payload)
    {
        DemoPosApi demoPosApi = this;
        // Central tax rates are keyed by their central id so products can look them up before the
        // ids are mapped to local ones.
        Dictionary<Guid, TaxRateDto> demoTaxRates = payload.TaxRates.ToDictionary((CentralTaxRate t) => t.Id, (CentralTaxRate t) => new TaxRateDto(demoPosApi.MapCentralId(t.Id), t.Name, t.RatePercent, true));
        foreach (CentralCategory category in payload.Categories)
        {
            Guid id = demoPosApi.MapCentralId(category.Id);
            demoPosApi._categories[id] = new CategoryDto(id, category.Name, category.SortOrder, category.Color, category.KitchenStation, IsActive: true);
        }
        foreach (CentralModifierGroup modifierGroup in payload.ModifierGroups)
        {
            Guid id2 = demoPosApi.MapCentralId(modifierGroup.Id);
            demoPosApi._modifierGroups[id2] = new ModifierGroupDto(id2, modifierGroup.Name, modifierGroup.MinSelect, modifierGroup.MaxSelect, modifierGroup.SortOrder, IsActive: true, modifierGroup.Modifiers.Select((CentralModifier m) => new ModifierDto(demoPosApi.MapCentralId(m.Id), m.Name, m.Kind, m.PriceDelta, m.SortOrder, true)).ToList());
        }
        // Central ids in this payload, used afterwards to tell which previously mapped products
        // were dropped.
        HashSet<Guid> centralIds = payload.Products.Select((CentralProduct p) => p.Id).ToHashSet();
        foreach (CentralProduct centralProduct in payload.Products)
        {
            Guid id3 = demoPosApi.MapCentralId(centralProduct.Id);
            // A product whose tax rate id is not in the payload falls back to the first existing
            // tax rate; this throws if _taxRates is empty.
            TaxRateDto taxRate = ((IReadOnlyDictionary<Guid, TaxRateDto>)demoTaxRates).GetValueOrDefault(centralProduct.TaxRateId) ?? demoPosApi._taxRates.Values.First();
            // A price override applies when its product id matches, regardless of its BranchCode;
            // the first match wins.
            decimal price = payload.PriceOverrides.FirstOrDefault((CentralPriceOverride o) => o.ProductId == centralProduct.Id)?.Price ?? centralProduct.Price;
            demoPosApi._products[id3] = new ProductDto(id3, demoPosApi.MapCentralId(centralProduct.CategoryId), centralProduct.Name, centralProduct.Description, price, taxRate.Id, taxRate.RatePercent, centralProduct.Barcode, centralProduct.ShortCode, centralProduct.KitchenStation, centralProduct.IsOpenPrice, centralProduct.SortOrder, centralProduct.IsActive, centralProduct.Portions.Select((CentralPortion pr) => new PortionDto(pr.Id, pr.Name, pr.Price, pr.SortOrder)).ToList(), centralProduct.ModifierGroupIds.Select(demoPosApi.MapCentralId).ToList());
        }
        // Local products whose central id is absent from this payload are kept but switched to
        // inactive rather than removed, so earlier references to them still resolve. ToList
        // snapshots the map so it can be enumerated safely.
        foreach (KeyValuePair<Guid, Guid> kvp in demoPosApi._centralIds.ToList())
        {
            Guid centralId;
            Guid localId;
            (centralId, localId) = kvp;
            ProductDto value;
            if (demoPosApi._products.TryGetValue(localId, out value) && !centralIds.Contains(centralId))
            {
                demoPosApi._products[localId] = value with
                {
                    IsActive = false
                };
            }
        }
    }

    /// <summary>
    /// The signature is an HMAC-SHA256 over the fixed "GALVOTEC-MENU-PACKAGE-V1" prefix followed by
    /// the raw payload bytes, so a verifier must prepend the same prefix before comparing.
    /// </summary>
    private static string SignEnvelopeB64(byte[] payloadBytes) => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("GALVOTEC-DEMO-KEY"), Encoding.UTF8.GetBytes("GALVOTEC-MENU-PACKAGE-V1").Concat(payloadBytes).ToArray()));

    public static string CreateDemoMenuPackageJson(long version, Guid? tenantId = null, IEnumerable<string>? branchCodes = null, bool tamper = false, int productCount = 3, string? keyId = null)
    {
        CentralCategory cat = new CentralCategory
        {
            Id = Guid.Parse("ca000000-0000-0000-0000-0000000000BA"),
            Name = "Ana Yemek",
            SortOrder = 20,
            Color = "#2563EB",
            KitchenStation = KitchenRoutingConstants.StationMain
        };
        CentralTaxRate tax = new CentralTaxRate
        {
            Id = Guid.Parse("7a000000-0000-0000-0000-000000000001"),
            Name = "KDV %10",
            RatePercent = new decimal(10)
        };
        string[] names = new string[5] { "Tavuk Şiş", "Adana Kebap", "Köfte", "Pide", "Ayran" };
        // productCount is clamped to 0..5, the number of sample names. Prices step by 20 from 180,
        // so three products cost 180, 200 and 220.
        List<CentralProduct> productList = Enumerable.Range(0, Math.Clamp(productCount, 0, names.Length)).Select((int i) => new CentralProduct
        {
            Id = Guid.Parse($"d0000000-0000-0000-0000-0000000000{i:D2}"),
            CategoryId = cat.Id,
            TaxRateId = tax.Id,
            Name = names[i],
            Price = (decimal)(180 + i * 20),
            SortOrder = i
        }).ToList();
        MenuPackagePayload payload = new MenuPackagePayload
        {
            PackageId = Guid.NewGuid(),
            TenantId = (tenantId ?? DemoTenantId),
            Version = version,
            IssuedAt = DateTime.UtcNow.AddMinutes(-5.0).Date + new TimeSpan(9, 0, 0),
            Note = string.Format("Demo · menü v{0}", version),
            BranchCodes = ((branchCodes != null) ? branchCodes.ToList() : new List<string>()),
            TaxRates = new List<CentralTaxRate> { tax },
            Categories = new List<CentralCategory> { cat },
            Products = productList,
            PriceOverrides = ((productList.Count > 0) ? new List<CentralPriceOverride>
            {
                new CentralPriceOverride
                {
                    BranchCode = "İstanbul-01",
                    ProductId = productList[0].Id,
                    Price = new decimal(199)
                }
            } : new List<CentralPriceOverride>())
        };
        // Signing and encoding both use these web-default bytes, so the signature matches the
        // exact transmitted payload.
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        string sig = SignEnvelopeB64(payloadBytes);
        if (tamper)
        {
            // A tampered package keeps the signature computed over the honest bytes and swaps in a
            // payload with every price set to 1, so signature verification of the result is
            // expected to fail.
            MenuPackagePayload modified = payload with
            {
                Products = productList.Select((CentralProduct p) => p with
                {
                    Price = 1m
                }).ToList()
            };
            payloadBytes = JsonSerializer.SerializeToUtf8Bytes(modified, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        return JsonSerializer.Serialize(new MenuPackageEnvelope
            {
                Kid = keyId ?? "demo-2026-05",
                Payload = MenuPackageReader.Base64UrlEncode(payloadBytes),
                Sig = sig
            },
            new JsonSerializerOptions
            {
                WriteIndented = true
            });
    }

    public Task<BranchReportPackageDto> CreateBranchReportPackageAsync(ExportBranchReportRequest r, CancellationToken ct = default)
        => ExportBranchReportAsync(r, ct);
#if false // written against another ExportBranchReportRequest/BranchReportPackageDto; ExportBranchReportAsync in DemoPosApi.CatalogMenu.cs builds the real record
    {
        return RunAsync<BranchReportPackageDto>(delegate
        {
            ThrowIfPermissionDenied(Permission.ViewReports);
            Guid tenantId = r.TenantId ?? DemoTenantId;
            Guid branchId = r.BranchId ?? Guid.Parse("b0000000-0000-0000-0000-000000000001");
            DateTimeOffset updatedAt = DateTimeOffset.Now.AddMinutes(-2.0);
            // Version is at least 1, so a MinVersion of 0 or below still produces version 1.
            long version = Math.Max(r.MinVersion, 1L);
            AppUpdateResult appUpdate = new AppUpdatePackageDto(Guid.Parse("a0000000-0000-0000-0000-000000000550"), version, QualityTrack.Stable, $"{"Demo · uygulama v"}{version}", "GALVOTEC-APP-PACKAGE-V1", Convert.ToBase64String(Encoding.UTF8.GetBytes(QualityTrack.Stable.ToString())), DateTimeOffset.Now.AddMinutes(-2.0), new List<Guid> { branchId }).ToDto();
            MenuPackageResult packageResult = new MenuPackageResult(Guid.Parse("c0000000-0000-0000-0000-000000000550"), tenantId, version, updatedAt, "GALVOTEC-MENU-PACKAGE-V1", Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")), updatedAt, new List<Guid> { branchId });
            return new BranchReportPackageDto(r.BranchId, Guid.NewGuid().ToString("N"), tenantId, version, packageResult.MenuPackage, appUpdate);
        });
    }
#endif

    public void SimulateDeliveryStatusRejected(Guid deliveryOrderId, string error = "Kanal siparişi müşteri tarafından iptal edilmiş.")
    {
        DeliveryOrderDto order;
        // The state is read and replaced under _lock, but the event is published after the lock is
        // released.
        lock (_lock)
        {
            // The indexer throws KeyNotFoundException for an unknown delivery order id, unlike the
            // acknowledge method, which returns a not-found error.
            DemoDeliveryState state = _deliveries[deliveryOrderId];
            // The current status is recorded as the rejected status and the rejection stays
            // pending until acknowledged.
            state.Order = state.Order with
            {
                RelayRejectionPending = true,
                RelayRejectedStatus = state.Order.Status,
                RelayRejectedAt = DateTimeOffset.Now,
                LastRelayError = error
            };
            order = state.Order;
        }
        _realtime?.Publish(new DeliveryStatusRejectedEvent(order.Id, order.OrderId, order.OrderNo, order.Channel, order.DisplayCode, order.Status, _rejectedDeliveryStatus, error, DateTimeOffset.Now));
    }

    public void SimulateRelayStuck(bool resolved = false, int pending = 3, int minutes = 35)
    {
        // When resolved, the pending count is reported as 0 whatever value was passed. The
        // stuck-since time is the given number of minutes ago.
        _realtime?.Publish(new DeliveryRelayStuckEvent(resolved ? 0 : pending, resolved, DateTimeOffset.Now.AddMinutes(-minutes), minutes, resolved, DateTimeOffset.Now));
    }

    public Task AckDeliveryRelayRejectionAsync(Guid deliveryOrderId, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            ThrowIfPermissionDenied(Permission.ManageSettings);
            if (!_deliveries.TryGetValue(deliveryOrderId, out DemoDeliveryState? state))
            {
                throw CreateError("delivery_order_not_found", "Delivery order not found.", HttpStatusCode.NotFound);
            }
            // Acknowledging only clears the pending flag; the rejected status, time and last error
            // stay on the order.
            state.Order = state.Order with
            {
                RelayRejectionPending = false
            };
        });
    }
}
