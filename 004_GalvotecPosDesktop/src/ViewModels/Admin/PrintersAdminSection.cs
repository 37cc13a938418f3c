/*
 * View model for the printer admin screen. It edits printer definitions, station-to-printer
 * routing, category-to-station routing, a printer per delivery channel, the bill receipt contents
 * with its logo, and the print job queue. LoadAsync fetches settings and categories, and
 * ApplySettings copies the DTO into observable collections and properties. On save, BuildSettings
 * turns them back into a DTO, IsValid checks it, and SaveAsync sends it under a ManageSettings
 * approval and reapplies the server's reply. Removing a printer, wizard results and setup changes
 * all end in RefreshPrinterNames, so the name lists and channel choices follow Printers. Commands
 * run through the base Run wrapper, and its bool result decides whether follow-up steps such as
 * reloading the queue happen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yazıcı yönetimi. “Yazıcılar + istasyon yönlendirme”.</summary>
public sealed partial class PrintersAdminSection : AdminSection
{
    /// <summary>
    /// Last settings DTO received from the server. ApplySettings, WizardSaved and
    /// ApplyTurkishPickAsync assign it.
    /// </summary>
    private PrintingSettingsDto? _loaded;

    /// <summary>
    /// The title resource, icon glyph, page context and run wrapper are all handed to AdminSection.
    /// This class only reaches them through base members such as Ctx, Run and Message.
    /// </summary>
    public PrintersAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Prn_Printers, "\uE749", ctx, run)
    {
    }

    public ObservableCollection<PrinterEditModel> Printers { get; } = new();

    public ObservableCollection<KeyValueRow> Stations { get; } = new();

    public ObservableCollection<KeyValueRow> CategoryStations { get; } = new();

    public ObservableCollection<PrintJobDto> Jobs { get; } = new();

    public ObservableCollection<PrintPreviewDto> Previews { get; } = new();

    /// <summary>
    /// Trimmed, non-empty printer names with no case-insensitive duplicates. RefreshPrinterNames
    /// rebuilds this list, and AddStation uses its first entry as the default target.
    /// </summary>
    public ObservableCollection<string> PrinterNames { get; } = new();

    /// <summary>Ayrı yazıcı kanalları; boşsa siparişin türü kullanılır.</summary>
    public ObservableCollection<ChannelPrinterRow> ChannelPrinters { get; } = new();

    /// <summary>Kanal seçicilerinde gösterilen yazıcı adları (“Yok” dahil).</summary>
    [ObservablePropertyAttribute]
    private IReadOnlyList<string> _channelPrinterChoices = Array.Empty<string>();

    /// <summary>Gönderilebilir fiş</summary>
    public ObservableCollection<DeliveryTicketPrintDto> DeliveryTickets { get; } = new();

    /// <summary>Seçilecek kategori adları</summary>
    public ObservableCollection<string> CategoryNames { get; } = new();

    /// <summary>
    /// Display options for the pickers. Each pairs an enum value with the label the UI shows.
    /// </summary>
    public IReadOnlyList<EnumOption<PrinterTransportKind>> Transports { get; } = new[]
    {
        new EnumOption<PrinterTransportKind>(PrinterTransportKind.WindowsPrinter, "Windows yazıcısı"),
        new EnumOption<PrinterTransportKind>(PrinterTransportKind.Tcp, "Ağ (TCP/IP)"),
        new EnumOption<PrinterTransportKind>(PrinterTransportKind.Serial, "Seri port (COM)"),
    };

    public IReadOnlyList<EnumOption<PrinterKind>> Kinds { get; } = new[]
    {
        new EnumOption<PrinterKind>(PrinterKind.UsbVirtualCom, "Fiş yazıcısı"),
        new EnumOption<PrinterKind>(PrinterKind.Label, "Etiket yazıcısı (bardak etiketi)"),
    };

    public IReadOnlyList<EnumOption<PrinterPaperWidth>> PaperWidths { get; } = new[]
    {
        new EnumOption<PrinterPaperWidth>(PrinterPaperWidth.Mm80, "80 mm"),
        new EnumOption<PrinterPaperWidth>(PrinterPaperWidth.Mm58, "58 mm"),
    };

    public IReadOnlyList<EnumOption<PrinterCodePage>> CodePages { get; } = new[]
    {
        new EnumOption<PrinterCodePage>(PrinterCodePage.Cp857, "CP857 (Türkçe DOS)"),
        new EnumOption<PrinterCodePage>(PrinterCodePage.Pc1254, "Windows-1254"),
    };

    public IReadOnlyList<EnumOption<PrinterCutMode>> CutModes { get; } = new[]
    {
        new EnumOption<PrinterCutMode>(PrinterCutMode.Partial, "Kısmi"),
        new EnumOption<PrinterCutMode>(PrinterCutMode.Full, "Tam"),
        new EnumOption<PrinterCutMode>(PrinterCutMode.None, "Kesme yok"),
    };

    public IReadOnlyList<EnumOption<PrinterBeepStyle>> BeepStyles { get; } = new[]
    {
        new EnumOption<PrinterBeepStyle>(PrinterBeepStyle.Off, "Yok"),
        new EnumOption<PrinterBeepStyle>(PrinterBeepStyle.Standard, "Bip (ESC B)"),
        new EnumOption<PrinterBeepStyle>(PrinterBeepStyle.Custom, "Özel"),
    };

    [ObservablePropertyAttribute]
    private PrinterEditModel? _selectedPrinter;

    [ObservablePropertyAttribute]
    private string? _receiptPrinter;

    [ObservablePropertyAttribute]
    private string? _deliveryPrinter;

    [ObservablePropertyAttribute]
    private string? _reportPrinter;

    [ObservablePropertyAttribute]
    private bool _previewOnly;

    [ObservablePropertyAttribute]
    private bool _phoneTicketShowsNumber;

    [ObservablePropertyAttribute]
    private string? _sourceText;

    [ObservablePropertyAttribute]
    private string _defaultStation = "Mutfak";

    [ObservablePropertyAttribute]
    private bool _billShowsVat = true;

    [ObservablePropertyAttribute]
    private string? _thankYouNote;

    [ObservablePropertyAttribute]
    private string? _wifiName;

    [ObservablePropertyAttribute]
    private string? _wifiPassword;

    [ObservablePropertyAttribute]
    private string? _googleReviewUrl;

    [ObservablePropertyAttribute]
    private bool _showLoyaltyQr = true;

    [ObservablePropertyAttribute]
    private string? _loyaltyQrUrl;

    [ObservablePropertyAttribute]
    private bool _showPerPerson = true;

    [ObservablePropertyAttribute]
    private bool _autoPrintOnBillRequest;

    /// <summary>
    /// Every assignment to Logo also raises change notifications for HasLogo, LogoImage and
    /// LogoSizeText, because all three are computed from it.
    /// </summary>
    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasLogo), nameof(LogoImage), nameof(LogoSizeText))]
    private MonoLogo? _logo;

    /// <summary>Sunucu 1.0.14'ten eskiyse hesap fişi alanlarını desteklemez.</summary>
    private bool _receiptNeedsServerUpdate;

    /// <summary>Yazıcı ekleme sihirbazı.</summary>
    [ObservablePropertyAttribute]
    private PrinterWizard? _wizard;

    /// <summary>Şu an açık olan yazıcı için Türkçe harf denemesi.</summary>
    /// <remarks>Yazıcı değişince kapanır; eski yazıcının satır numarasıyla yeni yazıcıya
    /// Türkçe yaz demek yanlış baskı üretirdi.</remarks>
    [ObservablePropertyAttribute]
    private TurkishLetterChoice? _turkishTrial;

    /// <summary>
    /// Generated hook that runs on every set of SelectedPrinter. This includes the resets done by
    /// ApplySettings, RemoveNow and WizardSaved, so any of them closes an open Turkish trial.
    /// </summary>
    partial void OnSelectedPrinterChanged(PrinterEditModel? value)
        => TurkishTrial = null;

    /// <summary>Yazıcı seçilmemiş kanalların uyarısı; hepsi seçiliyse null.</summary>
    public string? UnassignedChannelsText
    {
        get
        {
            // Blank turns empty, whitespace-only and None selections into null, so those rows
            // count as unassigned. Their names are listed in ChannelPrinters order; for example,
            // two such rows give "A, B" in the message.
            var boş = ChannelPrinters
                .Where(r => Blank(r.Printer) is null)
                .Select(r => r.Name)
                .ToList();
            return boş.Count == 0
                ? null
                : string.Format("{0} için yazıcı seçilmedi. Bu fişler paket yazıcısına, o da yoksa hesap fişi yazıcısına düşer.", string.Join(", ", boş));
        }
    }

    public bool HasLogo => Logo is not null;

    /// <summary>
    /// A new image is rasterized from the Base64 data on every read; nothing is cached.
    /// </summary>
    public BitmapSource? LogoImage
        => Logo is { } l ? LogoRasterizer.ToImage(l.Width, l.Height, l.Base64) : null;

    public string? LogoSizeText
        => Logo is { } l ? string.Format(CultureInfo.CurrentCulture, "{0} × {1} nokta", l.Width, l.Height) : null;

    /// <summary>Fiş alanları (logoyla birlikte).</summary>
    internal BillReceiptSettingsDto BuildReceipt() => new()
    {
        LogoWidth = Logo?.Width ?? 0,
        LogoHeight = Logo?.Height ?? 0,
        LogoData = Logo?.Base64,
        ThankYouNote = Blank(ThankYouNote),
        WifiName = Blank(WifiName),
        WifiPassword = Blank(WifiPassword),
        GoogleReviewUrl = Blank(GoogleReviewUrl),
        ShowLoyaltyQr = ShowLoyaltyQr,
        LoyaltyQrUrl = Blank(LoyaltyQrUrl),
        ShowPerPerson = ShowPerPerson,
        AutoPrintOnBillRequest = AutoPrintOnBillRequest,
    };

    /// <summary>
    /// Copies receipt fields from a DTO into the bound properties. A missing receipt is passed in
    /// as a default DTO, so this method never sees null.
    /// </summary>
    private void ApplyReceipt(BillReceiptSettingsDto r)
    {
        ThankYouNote = r.ThankYouNote;
        WifiName = r.WifiName;
        WifiPassword = r.WifiPassword;
        GoogleReviewUrl = r.GoogleReviewUrl;
        ShowLoyaltyQr = r.ShowLoyaltyQr;
        LoyaltyQrUrl = r.LoyaltyQrUrl;
        ShowPerPerson = r.ShowPerPerson;
        AutoPrintOnBillRequest = r.AutoPrintOnBillRequest;
        // When the DTO reports a logo, its Base64 data is decoded leniently by SafeBase64.
        // Malformed text therefore becomes an empty array, which the next check discards.
        Logo = r.HasLogo
            ? new MonoLogo(r.LogoWidth, r.LogoHeight, SafeBase64(r.LogoData))
            : null;
        // Sunucu boş veri dönerse de geçerli bir logo olmuyor
        if (Logo is { Data.Length: 0 }) Logo = null;
    }

    private static byte[] SafeBase64(string? s)
    {
        // Null, empty or malformed Base64 all give an empty array, so a bad server value cannot
        // throw here.
        try { return string.IsNullOrEmpty(s) ? Array.Empty<byte>() : Convert.FromBase64String(s); }
        catch (FormatException) { return Array.Empty<byte>(); }
    }

    [RelayCommandAttribute]
    private async Task PickLogoAsync()
    {
        var path = await Ctx.Dialogs.PickImageFileAsync();
        // A cancelled dialog returns a blank path, and the current logo is left unchanged.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // If reading fails, the earlier logo stays. Only exceptions accepted by IsFileError
            // are caught; any other exception propagates to the command.
            Logo = LogoRasterizer.FromFile(path);
            Message = null;
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            Message = "Görsel okunamadı; PNG ya da JPG seçin.";
        }
    }

    /// <summary>Dosya okuma/görüntü hatası.</summary>
    private static bool IsFileError(Exception ex)
        => ex is IOException or NotSupportedException or ArgumentException or
               InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException;

    [RelayCommandAttribute]
    private void ClearLogo() => Logo = null;

    /// <summary>
    /// Uses the current, unsaved receipt fields, so the preview shows edits before they are saved.
    /// </summary>
    [RelayCommandAttribute]
    private async Task PreviewReceiptAsync()
    {
        // Hesap fişi yazıcısı, yoksa ilk yazıcı
        var printer = Printers.FirstOrDefault(p =>
                          string.Equals(p.Name.Trim(), Blank(ReceiptPrinter), StringComparison.OrdinalIgnoreCase))
                      ?? Printers.FirstOrDefault();
        // With no printers at all the preview falls back to 80 mm, CP857, images on and no fixed
        // column count. A matched printer supplies its own values instead.
        var request = new BillPreviewRequest
        {
            Receipt = BuildReceipt(),
            PaperWidth = printer?.PaperWidth ?? PrinterPaperWidth.Mm80,
            CharsPerLine = printer?.Columns,
            CodePage = printer?.CodePage ?? PrinterCodePage.Cp857,
            SupportsImages = printer?.SupportsImages ?? true,
            ShowVat = BillShowsVat,
        };

        BillPreviewDto? preview = null;
        // The dialog opens only when Run reports success and the API actually returned a preview.
        if (await Run(async ct => preview = await Ctx.Api.PreviewBillAsync(request, ct))
            && preview is not null)
            await Ctx.Dialogs.ShowPreviewAsync("Hesap fişi önizlemesi (örnek adisyon)", preview.Text);
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Settings and categories are awaited one after the other. A failure in either throws
        // before anything on screen changes.
        var settings = await Ctx.Api.GetPrintingSettingsAsync(ct);
        var categories = await Ctx.Api.GetCategoriesAsync(ct);

        CategoryNames.Clear();
        // Only active categories are offered, in their sort order. CategoryNames feeds the default
        // key of AddCategoryStation.
        foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder))
            CategoryNames.Add(c.Name);

        ApplySettings(settings);

        // The queue loads after the settings. An exception here still ends LoadAsync, but only
        // after the settings have been applied.
        await LoadQueueAsync(ct);

        // Capability check against the server version. When it fails, a notice goes into Message,
        // and SaveAsync shows the notice again after each successful save.
        var supported = await Ctx.Api.ServerSupportsAsync("1.0.14", ct);
        _receiptNeedsServerUpdate = !supported;
        if (_receiptNeedsServerUpdate)
            Message = ReceiptNeedsServerUpdateText;
    }

    internal static string ReceiptNeedsServerUpdateText
        => "Hesap fişi: Bu özellik sunucu güncellenince kullanılabilir. Sunucu bu gece kendiliğinden güncellenir.";

    /// <summary>Ayarı arayüze uygular.</summary>
    internal void ApplySettings(PrintingSettingsDto s)
    {
        // Replaces every collection wholesale, so unsaved edits on screen are discarded. LoadAsync
        // and SaveAsync both call this method.
        _loaded = s;
        Printers.Clear();
        foreach (var p in s.Printers) Printers.Add(PrinterEditModel.From(p));

        Stations.Clear();
        // Rows are sorted by key in current-culture order for display only; BuildSettings puts
        // them back into a dictionary.
        foreach (var kv in s.Routing.Stations.OrderBy(k => k.Key, StringComparer.CurrentCulture))
            Stations.Add(new KeyValueRow(kv.Key, kv.Value));

        CategoryStations.Clear();
        foreach (var kv in s.Routing.CategoryStations.OrderBy(k => k.Key, StringComparer.CurrentCulture))
            CategoryStations.Add(new KeyValueRow(kv.Key, kv.Value));

        DefaultStation = s.Routing.DefaultStation;
        ReceiptPrinter = s.Routing.ReceiptPrinter;
        DeliveryPrinter = s.Routing.DeliveryPrinter;
        ReportPrinter = s.Routing.ReportPrinter;

        ChannelPrinters.Clear();
        foreach (var (key, label) in DeliveryTicketChannels.All)
        {
            // Each row gets a callback so that changing its printer refreshes the
            // unassigned-channels warning.
            var row = new ChannelPrinterRow(key, label, () => OnPropertyChanged(nameof(UnassignedChannelsText)));
            // A channel with no entry in the saved map, or a null map, loads as the None choice.
            row.Load(s.Routing.ChannelPrinters != null && s.Routing.ChannelPrinters.TryGetValue(key, out var p)
                ? p
                : Strings.Prn_None);
            ChannelPrinters.Add(row);
        }
        // The rows were rebuilt through Load and the collection itself is not watched, so the
        // warning text is refreshed once here.
        OnPropertyChanged(nameof(UnassignedChannelsText));

        PreviewOnly = s.PreviewOnly;
        BillShowsVat = s.BillShowsVat;
        // An absent value from the server is treated as off.
        PhoneTicketShowsNumber = s.PhoneTicketShowsNumber ?? false;
        ApplyReceipt(s.Receipt ?? new BillReceiptSettingsDto());
        SourceText = s.Source is { } src ? string.Format(Strings.Prn_Source, src) : null;

        RefreshPrinterNames();
        // Selecting the first printer also clears any open Turkish trial through
        // OnSelectedPrinterChanged.
        SelectedPrinter = Printers.FirstOrDefault();
    }

    private void RefreshPrinterNames()
    {
        PrinterNames.Clear();
        // For example, printers named "Bar", "bar " and "" give the single entry "Bar"; the first
        // spelling wins under the case-insensitive Distinct.
        foreach (var n in Printers.Select(p => p.Name.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            PrinterNames.Add(n);

        // Seçim listesi yenilenirken kanalların seçimi korunur.
        var preserved = ChannelPrinters.Select(r => r.Printer).ToList();
        // The list starts with the None choice, followed by non-label printers only. Label
        // printers cannot be picked for a channel.
        ChannelPrinterChoices = new[] { Strings.Prn_None }
            .Concat(Printers.Where(p => p.Kind != PrinterKind.Label)
                            .Select(p => p.Name.Trim()).Where(n => n.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)).ToList();
        for (var i = 0; i < ChannelPrinters.Count; i++)
        {
            // This relies on preserved and ChannelPrinters having the same order and count, which
            // holds because nothing changes the rows between the capture and this loop.
            ChannelPrinters[i].Load(preserved[i]);
        }
    }

    private async Task LoadQueueAsync(CancellationToken ct)
    {
        var jobs = await Ctx.Api.GetPrintJobsAsync(ct: ct);
        Jobs.Clear();
        // Only pending and failed jobs are shown, with the highest Sequence first.
        foreach (var j in jobs.Where(j =>
            j.Status is PrintJobStatus.Pending or PrintJobStatus.Failed).OrderByDescending(j => j.Sequence))
            Jobs.Add(j);

        // The preview list is limited to the 20 entries requested from the API.
        var previews = await Ctx.Api.GetPrintPreviewsAsync(20, ct);
        Previews.Clear();
        foreach (var p in previews) Previews.Add(p);

        await LoadDeliveryTicketsAsync(ct);
    }

    private async Task LoadDeliveryTicketsAsync(CancellationToken ct)
    {
        IReadOnlyList<DeliveryTicketPrintDto> rows;
        // An API error here gives an empty list instead of failing the whole load, so the queue
        // and previews still appear.
        try { rows = await Ctx.Api.GetDeliveryTicketPrintsAsync(20, ct); }
        catch (Services.Api.ApiException) { rows = Array.Empty<DeliveryTicketPrintDto>(); }

        DeliveryTickets.Clear();
        foreach (var row in rows) DeliveryTickets.Add(row);
    }

    [RelayCommandAttribute]
    private async Task ReprintDeliveryTicketAsync(DeliveryTicketPrintDto? row)
    {
        if (row is null) return;
        // The dialog shows the ticket Code or, when that is null, the order number in the current
        // culture.
        if (!await Ctx.Dialogs.ConfirmAsync("Yeniden bas",
                string.Format("{0} fişi daha önce basıldı. Yeni fişte \"YENİDEN BASIM\" yazar.",
                    row.Code ?? row.OrderNo.ToString(CultureInfo.CurrentCulture))))
            return;

        // The queue reloads only if the reprint call succeeded.
        if (await Run(ct => Ctx.Api.ReprintDeliveryTicketAsync(row.OrderId, ct)))
            await Run(LoadQueueAsync);
    }

    [RelayCommandAttribute]
    private Task RefreshQueueAsync() => Run(LoadQueueAsync);

    [RelayCommandAttribute]
    private void NewPrinter()
    {
        // The default name counts existing rows. For example, three printers give "Yazıcı-4",
        // which can repeat a name already in use; IsValid then blocks saving until it is changed.
        var p = new PrinterEditModel { Name = $"Yazıcı-{Printers.Count + 1}" };
        Printers.Add(p);
        SelectedPrinter = p;
        // Names are refreshed after selecting, so the new row shows up in the station and channel
        // pickers.
        RefreshPrinterNames();
    }

    [RelayCommandAttribute]
    private async Task OpenWizardAsync()
    {
        // In read-only mode the wizard never opens.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        Wizard = new PrinterWizard(Ctx, this);
        // The wizard starts scanning right away. Its results come back through CloseWizard,
        // WizardAdvanced or WizardSaved.
        await Wizard.ScanAsync();
    }

    internal void CloseWizard() => Wizard = null;

    /// <summary>Gelişmiş bölüm: sihirbaz kapanır ve elle ekleme forma açılır.</summary>
    internal void WizardAdvanced()
    {
        Wizard = null;
        NewPrinter();
    }

    /// <summary>Sihirbaz kaydetti; yeni yazıcı ve istasyonlar listeye eklenir.</summary>
    internal void WizardSaved(PrintingSettingsDto saved, string message)
    {
        _loaded = saved;
        // Only printers whose names are not already listed are added, comparing trimmed local
        // names case-insensitively. Unsaved local edits to existing printers are therefore kept.
        foreach (var p in saved.Printers.Where(p => Printers.All(e =>
            !e.Name.Trim().Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
            Printers.Add(PrinterEditModel.From(p));
        // Stations are merged by the same rule: an existing key is never overwritten.
        foreach (var kv in saved.Routing.Stations.Where(kv => Stations.All(r =>
            !r.Key.Trim().Equals(kv.Key, StringComparison.OrdinalIgnoreCase))))
            Stations.Add(new KeyValueRow(kv.Key, kv.Value));

        // These fill in only when the property is null. A value already set, including the None
        // choice, stays as it is.
        ReceiptPrinter ??= saved.Routing.ReceiptPrinter;
        DeliveryPrinter ??= saved.Routing.DeliveryPrinter;

        RefreshPrinterNames();
        SelectedPrinter ??= Printers.FirstOrDefault();
        Wizard = null;
        Message = message;
    }

    [RelayCommandAttribute]
    private async Task RemovePrinterAsync(PrinterEditModel? p)
    {
        if (p is null) return;
        var name = p.Name.Trim();
        // Collects the stations whose printer is the one being removed, ignoring rows with a blank
        // key.
        var stations = Stations.Where(r =>
            string.Equals(r.Value?.Trim(), name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.Key))
            .Select(r => r.Key.Trim()).ToList();

        // When no station routes to this printer, nothing on the server needs moving, so the
        // printer is removed locally at once.
        if (stations.Count == 0) { RemoveNow(p, stations, null); return; }

        int products = 0, groups = 0;
        // Products and groups that use those stations are counted from fresh server data. If Run
        // fails, the method returns and nothing is removed.
        if (!await Run(async ct =>
        {
            var cats = await Ctx.Api.GetCategoriesAsync(ct);
            (products, groups) = PrinterUsage.Count(await Ctx.Api.GetProductsAsync(ct), cats, stations);
        })) return;

        // Kimseye gitmiyor; çekmeye değmez
        if (products == 0 && groups == 0) { RemoveNow(p, stations, null); return; }

        const string elsewhere = "Yazıcı seçme: gruptan alsın";
        var from = string.Join(", ", stations);
        var heading = products > 0
            ? string.Format("{0} ürün {1} yazıcısında; nereye taşınsın?", products, from)
            : string.Format("{0} grup {1} yazıcısında; nereye taşınsın?", groups, from);
        // Move targets are other named stations whose printer is not the one being removed. A
        // sentinel entry is added last, and choosing it means no target.
        var options = Stations.Where(r => !string.IsNullOrWhiteSpace(r.Key) && !string.IsNullOrWhiteSpace(r.Value)
                && !stations.Contains(r.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                && !string.Equals(r.Value.Trim(), name, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Append(elsewhere)
            .ToList();

        var choice = await Ctx.Dialogs.PickAsync(heading, options, o => o);
        // Closing the picker without a choice cancels the whole removal.
        if (choice is null) return;

        // Choosing the sentinel sends a null target, and RemoveNow then drops the affected
        // category rows instead of retargeting them.
        var to = choice == elsewhere ? null : choice;
        var request = new StationMoveRequest { From = stations, To = to };
        // The token is created once before Run, so every send attempt for this move carries the
        // same token.
        var token = IdempotencyToken.New();
        StationMoveResultDto? moved = null;
        // moved is set only when the approval completed. A declined approval or a failed call
        // leaves the printer in place.
        if (!await Run(async ct =>
            {
                var r = await Ctx.Approvals.RunAsync(Permission.ManageSettings, "Yazıcıyı sil",
                    _ => Ctx.Api.MoveStationsAsync(request, token, ct));
                if (r.Completed) moved = r.Value;
            }) || moved is null) return;

        // The stations have already moved on the server, but the printer itself disappears from
        // the server only after Save.
        RemoveNow(p, stations, to);
        Message = string.Format("{0} ürün taşındı. Yazıcıyı kaldırmak için Kaydet'e dokunun.", moved.Products);
    }

    private void RemoveNow(PrinterEditModel p, IReadOnlyList<string> stations, string? to)
    {
        var name = p.Name.Trim();
        Printers.Remove(p);
        // Station rows whose key is one of the removed stations are deleted. ToList copies the
        // matches first so the collection can be changed inside the loop.
        foreach (var kv in Stations.Where(r => stations.Contains(r.Key?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)).ToList())
            Stations.Remove(kv);
        foreach (var kv in CategoryStations.Where(r => stations.Contains(r.Value?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)).ToList())
        {
            // Category rows that pointed at a removed station are retargeted to the chosen
            // station, or deleted when there is no target.
            if (to is null) CategoryStations.Remove(kv); else kv.Value = to;
        }
        // The default station falls back in this order: the move target, then the first remaining
        // station, then the literal "Mutfak".
        if (stations.Contains(DefaultStation?.Trim() ?? "", StringComparer.OrdinalIgnoreCase))
            DefaultStation = to ?? Stations.FirstOrDefault()?.Key ?? "Mutfak";
        // Role assignments naming this printer are reset to the None choice, which Blank turns
        // into null on save.
        if (string.Equals(ReceiptPrinter?.Trim(), name, StringComparison.OrdinalIgnoreCase)) ReceiptPrinter = Strings.Prn_None;
        if (string.Equals(DeliveryPrinter?.Trim(), name, StringComparison.OrdinalIgnoreCase)) DeliveryPrinter = Strings.Prn_None;
        if (string.Equals(ReportPrinter?.Trim(), name, StringComparison.OrdinalIgnoreCase)) ReportPrinter = Strings.Prn_None;
        foreach (var ch in ChannelPrinters.Where(r => string.Equals(r.Printer?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            ch.Printer = Strings.Prn_None;
        // Selection is reset before RefreshPrinterNames so the pickers rebuild without the removed
        // name.
        SelectedPrinter = Printers.FirstOrDefault();
        RefreshPrinterNames();
    }

    [RelayCommandAttribute]
    private void AddStation()
        => Stations.Add(new KeyValueRow(string.Empty, PrinterNames.FirstOrDefault() ?? string.Empty));

    [RelayCommandAttribute]
    private void RemoveStation(KeyValueRow? row)
    {
        if (row is not null) Stations.Remove(row);
    }

    [RelayCommandAttribute]
    private void AddCategoryStation()
        => CategoryStations.Add(new KeyValueRow(CategoryNames.FirstOrDefault() ?? string.Empty, DefaultStation));

    [RelayCommandAttribute]
    private void RemoveCategoryStation(KeyValueRow? row)
    {
        if (row is not null) CategoryStations.Remove(row);
    }

    internal PrintingSettingsDto BuildSettings()
    {
        // Keys are trimmed and compared case-insensitively, and a later duplicate overwrites the
        // value. For example, "Bar"→P1 followed by "bar "→P2 gives {"Bar": P2}.
        var stations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in Stations.Where(r => !string.IsNullOrWhiteSpace(r.Key) && !string.IsNullOrWhiteSpace(r.Value)))
            stations[kv.Key.Trim()] = kv.Value.Trim();

        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in CategoryStations.Where(r => !string.IsNullOrWhiteSpace(r.Key) && !string.IsNullOrWhiteSpace(r.Value)))
            categories[kv.Key.Trim()] = kv.Value.Trim();

        var channels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Channels left on None or blank are left out of the map entirely.
        foreach (var r in ChannelPrinters.Where(r => Blank(r.Printer) is not null))
            channels[r.Key] = Blank(r.Printer)!;

        return new PrintingSettingsDto
        {
            Printers = Printers.Select(p => p.ToDto()).ToList(),
            Routing = new PrinterRoutingDto
            {
                Stations = stations,
                CategoryStations = categories,
                DefaultStation = string.IsNullOrWhiteSpace(DefaultStation) ? "Mutfak" : DefaultStation.Trim(),
                ReceiptPrinter = Blank(ReceiptPrinter),
                DeliveryPrinter = Blank(DeliveryPrinter),
                ReportPrinter = Blank(ReportPrinter),
                ChannelPrinters = channels,
            },
            PreviewOnly = PreviewOnly,
            BillShowsVat = BillShowsVat,
            PhoneTicketShowsNumber = PhoneTicketShowsNumber,
            Receipt = BuildReceipt(),
        };
    }

    /// <summary>Boş değer ya da “Yok” seçimi null olur; diğerleri kırpılır.</summary>
    private static string? Blank(string? s)
        => string.IsNullOrWhiteSpace(s) || s == Strings.Prn_None ? null : s.Trim();

    /// <summary>Adlar dolu ve tekil, bağlantı bilgileri tam, yönlendirmeler bilinen yazıcılara gidiyor mu.</summary>
    public static bool IsValid(PrintingSettingsDto s)
    {
        // A printer whose name is empty after trimming makes the settings invalid.
        if (s.Printers.Any(p => p.Name.Trim().Length == 0)) return false;
        var names = s.Printers.Select(p => p.Name.Trim()).ToList();
        // Duplicate names that differ only by case or surrounding spaces make the settings
        // invalid.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count) return false;
        // Windows printers need a printer name and serial printers a port name. Any other
        // transport needs a host and a port from 1 to 65535, so port 0 or 70000 fails.
        if (!s.Printers.All(RowIsComplete)) return false;
        var known = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // Checks every printer reference in the routing: station targets, the three role printers
        // and the channel printers. Category rows map to station names, so they are not checked
        // here.
        var used = s.Routing.Stations.Values
            .Concat(new[] { s.Routing.ReceiptPrinter, s.Routing.DeliveryPrinter, s.Routing.ReportPrinter })
            .Concat(s.Routing.ChannelPrinters?.Values ?? Enumerable.Empty<string>());
        // Blank references are allowed. For example, a station routed to "P3" when only P1 and P2
        // exist makes this return false.
        return used.Where(t => !string.IsNullOrWhiteSpace(t)).All(t => known.Contains(t!));
    }

    /// <summary>Yazıcının bağlantı bilgileri tam mı.</summary>
    private static bool RowIsComplete(PrinterDefinitionDto p) => p.Transport switch
    {
        PrinterTransportKind.WindowsPrinter => !string.IsNullOrWhiteSpace(p.WindowsPrinterName),
        PrinterTransportKind.Serial => !string.IsNullOrWhiteSpace(p.PortName),
        _ => !string.IsNullOrWhiteSpace(p.Host) && p.Port is > 0 and <= 65535,
    };

    [RelayCommandAttribute]
    private async Task SaveAsync()
    {
        // In read-only mode the method stops before building or validating anything.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        var settings = BuildSettings();
        // Validation runs before any network call, so an invalid form never reaches the approval
        // step.
        if (!IsValid(settings)) { Message = Strings.Prn_Invalid; return; }

        if (await Run(async ct =>
        {
            var r = await Ctx.Approvals.RunAsync(Permission.ManageSettings, Strings.Prn_Printers,
                _ => Ctx.Api.SavePrintingSettingsAsync(settings, ct));
            // The form is reloaded from the server's reply only when the approval completed. A
            // declined approval is raised as cancellation so Run reports failure, the section is
            // not marked saved and the edits stay on screen.
            if (!r.Completed) throw new OperationCanceledException();
            // The server's reply replaces the form through ApplySettings, which also reselects the
            // first printer.
            if (r.Value is { } updated)
                ApplySettings(updated);
        }))
        {
            // Saved runs only when Run succeeded, which includes the approval having completed.
            Saved();
            if (_receiptNeedsServerUpdate) Message = ReceiptNeedsServerUpdateText;
        }
    }

    [RelayCommandAttribute]
    private async Task TestPrintAsync(PrinterEditModel? p)
    {
        // When the command has no parameter, the selected printer is used.
        p ??= SelectedPrinter;
        if (p is null) return;
        PrintJobDto? job = null;
        // The trimmed name is sent. The queue reloads only when a job actually came back.
        if (await Run(async ct => job = await Ctx.Api.TestPrintAsync(new TestPrintRequest { PrinterName = p.Name.Trim() }, ct))
            && job is not null)
        {
            Message = string.Format(Strings.Prn_TestSent, p.Name);
            await Run(LoadQueueAsync);
        }
    }

    [RelayCommandAttribute]
    private async Task TurkishTestAsync(PrinterEditModel? p)
    {
        p ??= SelectedPrinter;
        if (p is null) return;
        PrintJobDto? job = null;
        var request = new TestPrintRequest { PrinterName = p.Name.Trim(), Kind = PrintTestKind.TurkishLetters };
        if (await Run(async ct => job = await Ctx.Api.TestPrintAsync(request, ct))
            && job is not null)
        {
            // The trial is bound to this printer. Because changing the selection clears
            // TurkishTrial, a pick can only apply to the printer the test was sent to.
            TurkishTrial = new TurkishLetterChoice(pick => ApplyTurkishPickAsync(p, pick));
            Message = string.Format(CultureInfo.CurrentCulture,
                "{0} yazıcısına Türkçe harf denemesi gönderildi. Fişe bakıp doğru satırı seçin.", p.Name.Trim());
            await Run(LoadQueueAsync);
        }
    }

    /// <summary>Seçilen satırı sunucudaki güncel ayarda yalnız bu yazıcıya uygular.</summary>
    /// <remarks>
    /// Ayar sunucudan yeniden okunur; diğer yazıcılar ve yönlendirmeler olduğu gibi kalır.
    /// </remarks>
    internal async Task<string?> ApplyTurkishPickAsync(PrinterEditModel p, TurkishLetterPick pick)
    {
        // In read-only mode this returns null without touching the server.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return null; }
        var name = p.Name.Trim();
        var saved = false;
        await Run(async ct =>
        {
            // Settings are reread from the server so that only this printer changes and the
            // unsaved form is not sent.
            var current = await Ctx.Api.GetPrintingSettingsAsync(ct);
            // A printer that exists only in the unsaved form is not on the server, so the pick is
            // refused with the invalid-settings message.
            if (current.Printers.All(x => !x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                Message = Strings.Prn_Invalid;
                return;
            }

            // A with-copy of the current settings in which only the matched printer is passed
            // through pick.ApplyTo; the others are kept.
            var updated = current with
            {
                Printers = current.Printers
                    .Select(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? pick.ApplyTo(x) : x)
                    .ToList(),
            };
            var r = await Ctx.Approvals.RunAsync(Permission.ManageSettings, Strings.Prn_Printers,
                _ => Ctx.Api.SavePrintingSettingsAsync(updated, ct));
            if (r.Completed && r.Value is { } result)
            {
                _loaded = result;
                saved = true;
            }
        });
        // Null means the read, the approval or the save did not succeed.
        if (!saved) return null;

        // The same pick is mirrored onto the local edit model, so the form matches the server
        // without a full reload that would discard other edits.
        pick.ApplyTo(p);
        var candidate = pick.Candidate;
        // A null Candidate means Turkish letters will be printed as images, and the message says
        // so.
        return candidate is not null
            ? string.Format(CultureInfo.CurrentCulture,
                "{0} satırı kaydedildi. Türkçe harfler bundan sonra böyle basılır.", candidate.Letter)
            : "Kaydedildi. Türkçe harfler bundan sonra resim olarak basılır.";
    }

    [RelayCommandAttribute]
    private async Task RetryJobAsync(PrintJobDto? job)
    {
        if (job is null) return;
        // The queue reloads only after a successful retry. CancelJobAsync follows the same
        // pattern.
        if (await Run(ct => Ctx.Api.RetryPrintJobAsync(job.Id, ct)))
            await Run(LoadQueueAsync);
    }

    [RelayCommandAttribute]
    private async Task CancelJobAsync(PrintJobDto? job)
    {
        if (job is null) return;
        if (await Run(ct => Ctx.Api.CancelPrintJobAsync(job.Id, ct)))
            await Run(LoadQueueAsync);
    }

    [RelayCommandAttribute]
    private Task ShowPreviewAsync(PrintPreviewDto? preview)
        => preview is null
            ? Task.CompletedTask
            : Ctx.Dialogs.ShowPreviewAsync($"{preview.PrinterName} · {preview.Description}", preview.Text);

    /// <summary>
    /// Looks up a resource named after the status, for example "PrnStatus_Failed". It falls back to
    /// the enum name when no such resource exists.
    /// </summary>
    public static string JobStatusText(PrintJobStatus s) =>
        Strings.ResourceManager.GetString("PrnStatus_" + s, Strings.Culture) ?? s.ToString();
}
