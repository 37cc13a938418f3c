/*
 * View-model rows for the QR menu admin page: tag on/off toggles, layout and theme choice records,
 * table rows that draw their link's QR image once and keep it, and product rows that turn one
 * product DTO into the price, photo and status texts the page shows. A product row's texts are all
 * read live from its Dto, and replacing Dto raises change notifications for each of them, so bound
 * views refresh without the row copying any values.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Microsoft.Win32;
using Cp = Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>QR menüde bir etiketin açık/kapalı seçimi.</summary>
public sealed partial class QrTagToggle : ObservableObject
{
    /// <summary>
    /// Code and Label are fixed at construction, and only IsOn raises change notifications.
    /// </summary>
    public QrTagToggle(string code, string label) { Code = code; Label = label; }
    public string Code { get; }
    public string Label { get; }
    [ObservableProperty] private bool _isOn;
}

/// <summary>QR menü yerleşim seçimi.</summary>
public sealed record QrLayoutOption(QrCardLayout Layout, string Name);

/// <summary>QR menü renk şablonu seçimi.</summary>
public sealed record QrThemeOption(string Key, string Name, string Primary);

/// <summary>QR menü masa listesindeki bir satır.</summary>
public sealed partial class QrTableRow : ObservableObject
{
    /// <summary>
    /// Dto is read-only, so Title and the cached QR image always match the DTO given here.
    /// </summary>
    public QrTableRow(QrMenuTableQrDto dto) => Dto = dto;
    public QrMenuTableQrDto Dto { get; }

    /// <summary>"Masa 3" — alan adı varsa "Bahçe · Masa 3".</summary>
    public string Title => string.IsNullOrWhiteSpace(Dto.AreaName) ? Dto.TableName : $"{Dto.AreaName} · {Dto.TableName}";

    /// <summary>Masanın bağlantısının QR'ı — ilk çağrıda çizilip önbelleğe alınır.</summary>
    public BitmapSource? QrPreview => _qr ??= QrImage.Render(Dto.Url, 3);
    /// <summary>
    /// Holds the rendered image after first access; if Render returns null, ??= tries again on the
    /// next read.
    /// </summary>
    private BitmapSource? _qr;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>QR menü ürün satırı — fiyat, kampanya, fotoğraf ve satış durumu metinleri.</summary>
public sealed partial class QrProductRow : ObservableObject
{
    public QrProductRow(QrMenuProductDto dto) => _dto = dto;
    public Guid Id => Dto.ProductId;

    /// <summary>
    /// Setting Dto raises PropertyChanged for every listed computed text, and a new text property
    /// that reads Dto must be added here or views will keep showing the old value; Id is not
    /// listed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SoldOut), nameof(PhotoText), nameof(PriceText), nameof(StatusText), nameof(HasCampaign), nameof(NormalPriceText), nameof(CampaignPriceText), nameof(CampaignLabel))]
    private QrMenuProductDto _dto;

    public bool SoldOut => Dto.SoldOut;

    public bool HasCampaign => Dto.CampaignPrice is not null;

    /// <summary>
    /// With a CampaignPrice, the campaign price comes first and the normal Price follows in
    /// parentheses; without one, only Price is shown.
    /// </summary>
    public string PriceText => Dto.CampaignPrice is { } c
        ? $"{c.ToString("N2", Money.Turkish)} ₺ (kampanya; normal {Dto.Price.ToString("N2", Money.Turkish)} ₺)"
        : $"{Dto.Price.ToString("N2", Money.Turkish)} ₺";

    public string NormalPriceText => $"{Dto.Price.ToString("N2", Money.Turkish)} ₺";

    /// <summary>Kampanya fiyatı; yoksa null.</summary>
    public string? CampaignPriceText => Dto.CampaignPrice is { } c ? $"{c.ToString("N2", Money.Turkish)} ₺" : null;

    /// <summary>
    /// Blank or whitespace-only labels become null, so views can treat a missing label and an empty
    /// one the same way.
    /// </summary>
    public string? CampaignLabel => string.IsNullOrWhiteSpace(Dto.CampaignLabel) ? null : Dto.CampaignLabel;

    /// <summary>
    /// Any state other than the three named ones, including an unknown value, reads "Fotoğraf yok".
    /// </summary>
    public string PhotoText => Dto.ImageState switch
    {
        QrMenuImageState.Uploaded => "Fotoğraf: QR menüde",
        QrMenuImageState.Pending => "Fotoğraf: gönderilecek",
        QrMenuImageState.Failed => "Fotoğraf: yeniden seçin",
        _ => "Fotoğraf yok",
    };

    /// <summary>
    /// Hidden is checked before SoldOut, so a hidden product that is also sold out reads "QR menüde
    /// gizli".
    /// </summary>
    public string StatusText => Dto.Hidden ? "QR menüde gizli" : Dto.SoldOut ? "Tükendi" : "Satışta";
}
