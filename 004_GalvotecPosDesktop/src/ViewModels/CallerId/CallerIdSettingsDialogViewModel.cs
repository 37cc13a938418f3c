/*
 * Loads the caller ID settings from the API into editable text and choice properties, saves them
 * back, and shows a one-line device status. LoadAsync copies the DTO into the properties, joining
 * lists with ", " and formatting numbers as text. SaveAsync parses that text back and sends a
 * `with` copy of the last loaded DTO, so any DTO properties the form does not edit keep their
 * loaded values. The server's reply then becomes the new base. After a successful load or save the
 * status line is refreshed. The file also defines the selectable address row used in the call
 * window, which pairs an address with its service-zone status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.ViewModels.CallerId;

/// <summary>Gelen arama ayar formunun seçim satırı — kaynak türü + etiket.</summary>
public sealed record CallerIdSourceChoice(CallerIdSourceKind Kind, string Text);

/// <summary>
/// Gelen arama ayarları — seçili kaynak türüne göre ilgili alanlar görünür.
/// </summary>
public sealed partial class CallerIdSettingsDialogViewModel : DialogViewModel<bool>
{
    private readonly IPosApi _api;
    /// <summary>
    /// Starts as an empty DTO so that a save before any successful load still has a record to copy.
    /// </summary>
    private CallerIdSettingsDto _loaded = new();

    public CallerIdSettingsDialogViewModel(IPosApi api) : base("Gelen arama ayarı") => _api = api;

    public IReadOnlyList<CallerIdSourceChoice> Sources { get; } =
    [
        new(CallerIdSourceKind.Simulator, "Cihaz yok (yalnız test araması)"),
        new(CallerIdSourceKind.SerialLine, "Seri port / USB (COM)"),
        new(CallerIdSourceKind.UdpBroadcast, "Yerel ağ (UDP)"),
        new(CallerIdSourceKind.AndroidPhone, "Android telefon (Garson uygulaması · Sipariş telefonu)"),
    ];

    [ObservableProperty] private bool _enabled;

    /// <summary>
    /// Raises change notifications for IsSerial and IsUdp, so the view can show the port field that
    /// matches the chosen source.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSerial), nameof(IsUdp))]
    private CallerIdSourceChoice? _source;

    [ObservableProperty] private string _serialPort = string.Empty;
    [ObservableProperty] private string _udpPort = "3520";
    [ObservableProperty] private string _lineNames = string.Empty;
    [ObservableProperty] private string _districts = string.Empty;
    [ObservableProperty] private string _retentionDays = "30";
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private string? _message;

    public bool IsSerial => Source?.Kind == CallerIdSourceKind.SerialLine;
    public bool IsUdp => Source?.Kind == CallerIdSourceKind.UdpBroadcast;

    public async Task LoadAsync()
    {
        try
        {
            _loaded = await _api.GetCallerIdSettingsAsync();
            Enabled = _loaded.Enabled;
            // The loaded source kind must match one of the entries in Sources, because First
            // throws when nothing matches.
            Source = Sources.First(s => s.Kind == _loaded.Source);
            SerialPort = _loaded.SerialPort ?? string.Empty;
            UdpPort = _loaded.UdpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            LineNames = string.Join(", ", _loaded.LineNames);
            Districts = string.Join(", ", _loaded.ServedDistricts);
            RetentionDays = _loaded.RetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Runs inside the try, so an ApiException from the status call is also shown in Error.
            await RefreshStatusAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
    }

    private async Task RefreshStatusAsync()
    {
        var status = await _api.GetCallerIdStatusAsync();
        // A Problem text takes priority. Otherwise, an enabled and running source reports the
        // phone as connected for AndroidPhone or the device as listening for other kinds. Enabled
        // but not running reports no device, disabled reports "Kapalı.", and a null status clears
        // the line.
        StatusText = status is null
            ? null
            : status.Problem
              ?? (status.Enabled
                  ? status.IsRunning
                      ? status.Source == CallerIdSourceKind.AndroidPhone
                          ? "Sipariş telefonu bağlı."
                          : "Cihaz dinleniyor."
                      : "Arama cihazı bağlı değil"
                  : "Kapalı.");
    }

    /// <summary>
    /// Splits on commas, semicolons or newlines, trimming entries and dropping empty ones; for
    /// example "A, ;B\n" gives ["A", "B"].
    /// </summary>
    private static List<string> SplitList(string text) =>
        text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        Message = null;
        // Any integer is accepted here, including zero or a negative number; only text that does
        // not parse stops the save.
        if (!int.TryParse(RetentionDays, out var days))
        {
            Error = "Arama kayıtları kaç gün saklansın (KVKK)";
            return;
        }
        // A failed parse leaves udp at 0, and the save then keeps the loaded port; for example,
        // "abc" or "0" keeps the previous value.
        int.TryParse(UdpPort, out var udp);
        try
        {
            // A missing Source is saved as Simulator, and a blank serial port is saved as null
            // rather than an empty string.
            _loaded = await _api.SaveCallerIdSettingsAsync(_loaded with
            {
                Enabled = Enabled,
                Source = Source?.Kind ?? CallerIdSourceKind.Simulator,
                SerialPort = string.IsNullOrWhiteSpace(SerialPort) ? null : SerialPort.Trim(),
                UdpPort = udp > 0 ? udp : _loaded.UdpPort,
                LineNames = SplitList(LineNames),
                ServedDistricts = SplitList(Districts),
                RetentionDays = days,
            });
            Message = "Kaydedildi.";
            await RefreshStatusAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestCallAsync()
    {
        Error = null;
        try
        {
            // On success the dialog closes with true. ApiException and NotSupportedException are
            // shown in Error, and any other exception propagates.
            await _api.SendTestCallAsync(new TestCallRequest());
            Close(true);
        }
        catch (Exception ex) when (ex is ApiException or NotSupportedException)
        {
            Error = ex.Message;
        }
    }

    /// <summary>
    /// Starts the save without awaiting it and never closes the dialog, so its message or error
    /// appears on the form.
    /// </summary>
    public override void Accept() => SaveAsync();
}

/// <summary>Arama penceresinin adres seçim satırı.</summary>
public sealed partial class CallAddressItem(CustomerAddressDto dto, CallZoneStatus zone) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public CustomerAddressDto Dto => dto;
    public string Title => dto.Title;
    /// <summary>
    /// Blank parts are skipped, so an address line "Main St 5" with an empty district gives just
    /// "Main St 5".
    /// </summary>
    public string Line => string.Join(", ", new[] { dto.AddressLine, dto.District }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Hizmet bölgesi durumu — bölge içi yeşille, hizmet dışı kırmızıyla görülür.</summary>
    public CallZoneStatus Zone { get; } = zone;
    public string ZoneText => CallItem.ZoneText(Zone);
    /// <summary>
    /// Any zone status other than InZone or OutOfZone gets no tag.
    /// </summary>
    public string? ZoneTag => Zone switch
    {
        CallZoneStatus.InZone => "Success",
        CallZoneStatus.OutOfZone => "Error",
        _ => null,
    };
}

/// <summary>Adres ekranındaki "Son siparişler" tablosunun tek satırı (Faz-3.2.2).</summary>
public sealed record CallOrderRow(string DateText, string Summary, string AmountText);
