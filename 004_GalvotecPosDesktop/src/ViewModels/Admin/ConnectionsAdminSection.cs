using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Bağlantılar bağlamı — kurulum günü tüm dış bağlantılar tek yerde:
/// e-Fatura/e-Arşiv + Paket Servisi + Sadakat Programı + Bulut yedek +
/// Yazıcılar. Yazıcılar sekmesi kendi admin ekranını açar.
/// </summary>
public sealed partial class ConnectionsAdminSection : AdminSection
{
    public const string TabFiscal = "fiscal";
    public const string TabDelivery = "delivery";
    public const string TabLoyalty = "loyalty";
    public const string TabCloud = "cloud-backup";
    public const string TabPrinters = "printers";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EInvoiceStateText), nameof(EInvoiceBody), nameof(EInvoiceKind))]
    private bool _eInvoiceConfigured;

    public ObservableCollection<ConnectionCardModel> Cards { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFiscalTab), nameof(IsDeliveryTab), nameof(IsLoyaltyTab), nameof(IsCloudTab))]
    private string _selectedTab = TabFiscal;

    /// <summary>
    /// Yazarkasa & ÖKC panelinin arka planda süren yüklemesi; Kurulum
    /// satırları bunu beklemez.
    /// </summary>
    public Task FiscalPanelTask { get; private set; } = Task.CompletedTask;

    public ConnectionsAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base("Bağlantılar", "\uE71B", ctx, run)
    {
        Fiscal = new FiscalSetupModel(this);
        Delivery = new DeliverySetupModel(this);
        Loyalty = new LoyaltySetupModel(this);
        Cloud = new CloudBackupSetupModel(this);
        FiscalDevice = new FiscalAdminSection(ctx, run);
    }

    /// <summary>
    /// Yazarkasa & ÖKC sekmesinin kendi bölümü; paneli kendi
    /// LoadPanelAsync'ı ile yüklenir.
    /// </summary>
    public FiscalAdminSection FiscalDevice { get; }

    /// <summary>Alt modellerin bölüm bağlamına ve çalıştırıcısına erişimi.</summary>
    internal PageContext Context => Ctx;
    /// <summary>
    /// Setup models run their work through the same runner as the section, so they share its busy
    /// state and error handling.
    /// </summary>
    internal Func<Func<CancellationToken, Task>, Task<bool>> Runner => Run;

    /// <summary>Alt modellerin bölüm mesajını ayarlaması.</summary>
    internal void Say(string message) => Message = message;

    /// <summary>Cihaz eşleme akışında kurtarma kodunun saklandığı yer;
    /// ayarlanmamış olabilir.</summary>
    public Galvotec.Pos.Desktop.Services.Setup.IRecoveryCodeStore? Recovery { get; init; }

    /// <summary>Belge yazdırıcı; ayarlanmamış olabilir.</summary>
    public Galvotec.Pos.Desktop.Services.Setup.IDocumentPrinter? Printer { get; init; }

    /// <summary>Kısayol butonu başka bir admin ekranını açar.</summary>
    public Action<string>? OpenSection { get; set; }

    /// <summary>e-Fatura/e-Arşiv kurulumu.</summary>
    public FiscalSetupModel Fiscal { get; }

    /// <summary>Paket servisi ayarı.</summary>
    public DeliverySetupModel Delivery { get; }

    /// <summary>Sadakat Programı ayarı.</summary>
    public LoyaltySetupModel Loyalty { get; }

    /// <summary>Bulut yedek kurulumu.</summary>
    public CloudBackupSetupModel Cloud { get; }

    public bool IsFiscalTab => SelectedTab == TabFiscal;

    public bool IsDeliveryTab => SelectedTab == TabDelivery;

    public bool IsLoyaltyTab => SelectedTab == TabLoyalty;

    public bool IsCloudTab => SelectedTab == TabCloud;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        await LoadOverviewAsync(ct);
        // The e-invoice setup loads before the fiscal panel is started, and a failure here stops
        // the remaining setup rows from loading.
        await Fiscal.LoadAsync(ct);
        // Yazarkasa & ÖKC panelinin yüklemesi beklenmeden sürer.
        FiscalPanelTask = LoadFiscalPanelQuietlyAsync();
        await Delivery.LoadAsync(ct);
        await Loyalty.LoadAsync(ct);
        await Cloud.LoadAsync(ct);
    }

    /// <summary>Operasyon paneli hata verirse yalnız kendi mesajı ayarlanır;
    /// hiçbir Kurulum satırı bu hatayı görmez.</summary>
    private async Task LoadFiscalPanelQuietlyAsync()
    {
        // This task is never awaited inside LoadAsync, so an exception escaping here would go
        // unobserved; listed network, timeout and cancellation failures become a panel message
        // instead.
        try
        {
            // CancellationToken.None is passed so the panel load, which LoadAsync does not await,
            // is not cut off by the section load's token once that load has finished or been
            // cancelled.
            await FiscalDevice.LoadPanelAsync(CancellationToken.None);
        }
        catch (Exception ex) when (
            ex is ApiException or HttpRequestException or TimeoutException
                or TaskCanceledException or NotSupportedException)
        {
            FiscalDevice.Message = "Yazarkasa durumu alınamadı. \"Bağlantıyı dene\" ile yeniden bakın.";
        }
    }

    /// <summary>Kartlar + e-Fatura durum satırı (Yenile ile de çağrılır).</summary>
    internal async Task LoadOverviewAsync(CancellationToken ct)
    {
        Galvotec.Pos.Contracts.Connections.ConnectionsOverviewDto overview =
            await Ctx.Api.GetConnectionsAsync(ct);
        // Cards are cleared before refilling so that Refresh, which reruns this method, does not
        // add duplicate cards.
        Cards.Clear();
        foreach (Galvotec.Pos.Contracts.Connections.ConnectionCardDto dp in overview.Cards)
        {
            Cards.Add(new ConnectionCardModel(dp));
        }

        try
        {
            Galvotec.Pos.Contracts.SystemInfo.ServerInfoDto info =
                await Ctx.Api.GetServerInfoAsync(ct);
            // İki göstergeden biri açıksa e-Belge bağlı sayılır.
            EInvoiceConfigured =
                (info.EInvoiceConfigured ?? false) || (info.FiscalDeviceIssuesEDocument ?? false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            EInvoiceConfigured = false;
        }
    }

    public string EInvoiceStateText => EInvoiceConfigured
        ? "Bağlı"
        : "Kurulum bekliyor";

    public string EInvoiceBody => EInvoiceConfigured
        ? "e-Fatura ve e-Arşiv faturası ödeme ekranından kesilebilir."
        : "e-Fatura ve e-Arşiv faturası e-Belge entegratörü bağlantısıyla kesilecek. "
          + "Kurulum GALVOTEC tarafından yapılır; o zamana kadar ödeme ekranında yalnız fiş kesilir.";

    public string EInvoiceKind => EInvoiceConfigured ? "Success" : "Info";

    [RelayCommand]
    private Task RefreshAsync() => Run(LoadAsync);

    [RelayCommand]
    private void SelectTab(string key)
    {
        // The printers tab never becomes SelectedTab; it only asks the host to open the printer
        // screen, and nothing happens when OpenSection is not set.
        if (key == TabPrinters)
        {
            OpenSection?.Invoke(TabPrinters);
            return;
        }
        // Unknown keys are ignored, so SelectedTab always stays one of the four tab constants and
        // exactly one Is...Tab property is true.
        if (key is TabFiscal or TabDelivery or TabLoyalty or TabCloud)
        {
            SelectedTab = key;
        }
    }

    [RelayCommand]
    private void Go(string? section)
    {
        if (section is not null)
        {
            OpenSection?.Invoke(section);
        }
    }
}

/// <summary>KDV oranı ile departman numarası satırı.</summary>
public sealed partial class DepartmentRow(string vat, string no) : ObservableObject
{
    [ObservableProperty] private string _vatRate = vat;
    [ObservableProperty] private string _departmentNo = no;
}
