/*
 * Edits the delivery auto-accept settings and the channel-to-product menu mappings, and starts a
 * channel menu sync. LoadAsync fetches only the data the session's permissions allow.
 * ApplySettings fills the form both on load and after a save, and it stores the DTO in _loaded.
 * SaveSettingsAsync builds its request from _loaded with a `with` expression, so fields the form
 * does not show keep their loaded values. Every API write goes through Run, and later UI changes
 * happen only when Run returns true.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// Paket Servis: otomatik kabul/hazırlık ayarları,
/// kanal↔menü eşlemeleri, kanal menü sync.
public sealed partial class DeliveryAdminSection : AdminSection
{
    /// <summary>
    /// Last settings DTO applied to the form; it is the base for the next save, so it must be
    /// replaced on every load and save.
    /// </summary>
    private DeliveryAutoAcceptDto _loaded = new();

    /// <summary>
    /// The run delegate goes to the base class; the commands here act on the Run result only when
    /// it is true.
    /// </summary>
    public DeliveryAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_Delivery, "\uE719", ctx, run)
    {
    }

    /// Eşleme ekranı PosApi'den yükler — okuyamayan rolde butonlar gider ki 403 patlamasın.
    public bool CanEditMappings => Ctx.Session.Has(Permission.ManageMenu);
    public bool CanEditSettings => Ctx.Session.Has(Permission.ManageSettings);

    public ObservableCollection<ChannelToggle> Channels { get; } = [];
    public ObservableCollection<ChannelMenuMappingDto> Mappings { get; } = [];
    public ObservableCollection<ProductDto> Products { get; } = [];

    /// <summary>
    /// One option per DeliveryChannel value, labelled with DeliveryTexts.Channel.
    /// </summary>
    public IReadOnlyList<EnumOption<DeliveryChannel>> ChannelOptions { get; }
        = Enum.GetValues<DeliveryChannel>()
            .Select(c => new EnumOption<DeliveryChannel>(c, DeliveryTexts.Channel(c))).ToList();

    [ObservableProperty] private bool _enabled;
    /// <summary>
    /// Numeric limits are kept as text; on save, text that does not parse becomes null instead of
    /// raising an error.
    /// </summary>
    [ObservableProperty] private string? _maxOrderTotal;
    [ObservableProperty] private bool _requireAllItemsMapped = true;
    [ObservableProperty] private bool _allowCashOnDelivery = true;
    [ObservableProperty] private bool _allowScheduledOrders;
    [ObservableProperty] private string? _maxActiveOrders;
    [ObservableProperty] private string? _activeFrom;
    [ObservableProperty] private string? _activeTo;
    /// <summary>
    /// Saved clamped to 1–240 minutes.
    /// </summary>
    [ObservableProperty] private int _defaultPreparationMinutes = 20;

    // Yeni eşleme satırı
    [ObservableProperty] private DeliveryChannel _newChannel = DeliveryChannel.Yemeksepeti;
    [ObservableProperty] private string _newChannelItemId = string.Empty;
    [ObservableProperty] private string _newStoreId = string.Empty;
    [ObservableProperty] private ProductDto? _newProduct;

    /// <summary>
    /// Each block runs only with its permission, so a role without ManageMenu never requests
    /// mappings or products.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        if (CanEditSettings)
            ApplySettings(await Ctx.Api.GetDeliverySettingsAsync(ct));

        if (CanEditMappings)
        {
            var maps = await Ctx.Api.GetMenuMappingsAsync(null, ct);
            Mappings.Clear();
            foreach (var m in maps) Mappings.Add(m);

            var products = await Ctx.Api.GetProductsAsync(ct);
            Products.Clear();
            // Only active products are offered, sorted by name with the current culture's
            // comparer.
            foreach (var p in products.Where(p => p.IsActive).OrderBy(p => p.Name,
                         StringComparer.CurrentCulture))
                Products.Add(p);
        }
    }

    /// <summary>
    /// Channels is rebuilt with one toggle per enum value, checked when it is in s.Channels. The
    /// "0.##" format drops trailing zeros, so 150.00 shows as 150.
    /// </summary>
    internal void ApplySettings(DeliveryAutoAcceptDto s)
    {
        _loaded = s;
        Enabled = s.Enabled;
        Channels.Clear();
        foreach (var c in Enum.GetValues<DeliveryChannel>())
            Channels.Add(new ChannelToggle(c, s.Channels.Contains(c)));
        MaxOrderTotal = s.MaxOrderTotal?.ToString("0.##", Money.Turkish);
        RequireAllItemsMapped = s.RequireAllItemsMapped;
        AllowCashOnDelivery = s.AllowCashOnDelivery;
        AllowScheduledOrders = s.AllowScheduledOrders;
        MaxActiveOrders = s.MaxActiveOrders?.ToString(Money.Turkish);
        ActiveFrom = s.ActiveFrom;
        ActiveTo = s.ActiveTo;
        DefaultPreparationMinutes = s.DefaultPreparationMinutes;
    }

    /// <summary>
    /// Empty or whitespace means no limit and passes. Otherwise the trimmed text must be 24-hour
    /// HH:mm with two-digit hours: "09:30" and "23:59" pass, while "9:30" and "24:00" fail.
    /// </summary>
    internal static bool IsTime(string? s) => string.IsNullOrWhiteSpace(s) ||
        System.Text.RegularExpressions.Regex.IsMatch(s.Trim(),
            @"^([01][0-9]|2[0-3]):[0-5][0-9]$");

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        if (!IsTime(ActiveFrom) || !IsTime(ActiveTo))
        {
            Message = Strings.AdmDlv_TimeInvalid;
            return;
        }
        // MaxActiveOrders is clamped to 1–500, so "800" saves 500, "0" saves 1 and "abc" saves
        // null.
        var dto = _loaded with
        {
            Enabled = Enabled,
            Channels = Channels.Where(c => c.IsChecked).Select(c => c.Channel).ToList(),
            MaxOrderTotal = Money.TryParse(MaxOrderTotal, out var max) ? max : null,
            RequireAllItemsMapped = RequireAllItemsMapped,
            AllowCashOnDelivery = AllowCashOnDelivery,
            AllowScheduledOrders = AllowScheduledOrders,
            MaxActiveOrders = int.TryParse(MaxActiveOrders, NumberStyles.Integer,
                Money.Turkish, out var cap) ? Math.Clamp(cap, 1, 500) : null,
            ActiveFrom = string.IsNullOrWhiteSpace(ActiveFrom) ? null : ActiveFrom.Trim(),
            ActiveTo = string.IsNullOrWhiteSpace(ActiveTo) ? null : ActiveTo.Trim(),
            DefaultPreparationMinutes = Math.Clamp(DefaultPreparationMinutes, 1, 240)
        };
        // After success the form is refilled from the DTO the server returns, not from the values
        // that were sent.
        if (await Run(async ct =>
        {
            var saved = await Ctx.Api.SaveDeliverySettingsAsync(dto, ct);
            ApplySettings(saved);
        })) Saved();
    }

    [RelayCommand]
    private async Task AddMappingAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        if (string.IsNullOrWhiteSpace(NewChannelItemId) || NewProduct is null)
        {
            Message = Strings.AdmDlv_MappingInvalid;
            return;
        }
        var request = new UpsertChannelMenuMappingsRequest
        {
            Items =
            [
                new ChannelMenuMappingRequest
                {
                    // PortionId is the portion with the lowest SortOrder, or null when the product
                    // has no portions.
                    Channel = NewChannel,
                    ChannelItemId = NewChannelItemId.Trim(),
                    ChannelStoreId = string.IsNullOrWhiteSpace(NewStoreId) ? null : NewStoreId.Trim(),
                    Kind = ChannelMappingKind.Product,
                    ProductId = NewProduct.Id,
                    PortionId = NewProduct.Portions.OrderBy(p => p.SortOrder).FirstOrDefault()?.Id
                }
            ]
        };
        // After the upsert the whole mapping list is reloaded. On success only the item id is
        // cleared, so channel, store and product stay set for the next row.
        if (await Run(async ct =>
        {
            await Ctx.Api.UpsertMenuMappingsAsync(request, ct);
            var maps = await Ctx.Api.GetMenuMappingsAsync(null, ct);
            Mappings.Clear();
            foreach (var m in maps) Mappings.Add(m);
        }))
        {
            NewChannelItemId = string.Empty;
            Saved();
        }
    }

    [RelayCommand]
    private async Task DeleteMappingAsync(ChannelMenuMappingDto? m)
    {
        // A null row is ignored before the permission check.
        if (m is null) return;
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        // The row is removed locally only after the server delete succeeds.
        if (await Run(ct => Ctx.Api.DeleteMenuMappingAsync(m.Id, ct)))
            Mappings.Remove(m);
    }

    [RelayCommand]
    private async Task SyncMenuAsync()
    {
        // The sync message is shown only when Run reports success.
        if (await Run(ct => Ctx.Api.SyncDeliveryMenuAsync(ct)))
            Message = Strings.AdmDlv_Synced;
    }
}
