/*
 * Holds the editable fields of one printer definition as bindable properties and converts them to
 * and from PrinterDefinitionDto. From copies a DTO in, turning port and baud rate into
 * invariant-culture text, and ToDto writes the fields back onto a copy of that same DTO. Change
 * hooks keep derived values in step: transport drives the flags and Summary, paper width adjusts
 * Columns, and a code page change clears the command number.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yazıcı satırı düzenleme alanları.</summary>
public sealed partial class PrinterEditModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsWindows), nameof(IsTcp), nameof(IsSerial), nameof(Summary))]
    private PrinterTransportKind _transport = PrinterTransportKind.Tcp;
    [ObservableProperty] private string? _windowsPrinterName;
    [ObservableProperty] private string? _host;
    [ObservableProperty] private string _port = "9100";
    [ObservableProperty] private string? _portName;
    [ObservableProperty] private string _baudRate = "9600";
    [ObservableProperty] private PrinterPaperWidth _paperWidth = PrinterPaperWidth.Mm80;
    [ObservableProperty] private int _columns = 42;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TurkishLetterText))]
    private PrinterCodePage _codePage;
    /// <summary>
    /// Hand-written backing field, so that the setter can also refresh TurkishLetterText, which
    /// reads this value.
    /// </summary>
    private int? _codePageCommandNumber;
    [ObservableProperty] private bool _textAsImage;
    [ObservableProperty] private PrinterCutMode _cutMode = PrinterCutMode.Partial;
    [ObservableProperty] private PrinterBeepStyle _beepStyle;
    [ObservableProperty] private bool _supportsImages = true;
    [ObservableProperty] private PrinterKind _kind;
    /// <summary>
    /// Source DTO, kept so that ToDto carries over fields this model does not edit; it is an empty
    /// DTO until From replaces it.
    /// </summary>
    private PrinterDefinitionDto _original = new PrinterDefinitionDto();

    /// <summary>Kod sayfası komut numarası; boşsa kod sayfasının varsayılan numarası kullanılır.</summary>
    public int? CodePageCommandNumber
    {
        get => _codePageCommandNumber;
        // TurkishLetterText is raised only when SetProperty reports a real change; a null number
        // makes its lookup use the page's default number.
        set { if (SetProperty(ref _codePageCommandNumber, value)) OnPropertyChanged(nameof(TurkishLetterText)); }
    }

    /// <summary>Seçili kod sayfası ve komut numarasına uyan deneme adayının harfi.</summary>
    public string? TurkishLetterText => TurkishCodePages.TrialCandidates
        .FirstOrDefault(c => (int)c.Page == (int)CodePage && c.Number == (CodePageCommandNumber ?? TurkishCodePages.DefaultEscPosNumber(c.Page)))
        is { } candidate ? $"Türkçe harf denemesinde seçilen satır: {candidate.Letter}" : null;

    public static IReadOnlyList<int> ColumnChoices { get; } = [32, 42, 48];

    /// <summary>
    /// Summary is computed from these fields, so each hook raises it explicitly; Transport raises
    /// it through its attribute.
    /// </summary>
    partial void OnWindowsPrinterNameChanged(string? value) => OnPropertyChanged(nameof(Summary));
    partial void OnHostChanged(string? value) => OnPropertyChanged(nameof(Summary));
    partial void OnPortChanged(string value) => OnPropertyChanged(nameof(Summary));
    partial void OnPortNameChanged(string? value) => OnPropertyChanged(nameof(Summary));

    /// <summary>
    /// Choosing 58 mm forces 32 columns; moving to another width turns 32 into 42 but keeps a
    /// chosen 48.
    /// </summary>
    partial void OnPaperWidthChanged(PrinterPaperWidth value)
    {
        if (value == PrinterPaperWidth.Mm58) Columns = 32;
        else if (Columns == 32) Columns = 42;
    }

    /// <summary>
    /// A number picked for one code page is cleared when the page changes, so the new page starts
    /// from its default.
    /// </summary>
    partial void OnCodePageChanged(PrinterCodePage value) => CodePageCommandNumber = null;

    public bool IsWindows => Transport == PrinterTransportKind.WindowsPrinter;
    public bool IsTcp => Transport == PrinterTransportKind.Tcp;
    public bool IsSerial => Transport == PrinterTransportKind.Serial;

    /// <summary>
    /// Serial gives e.g. "COM3 · 9600"; the default arm covers Tcp and any other transport as
    /// host:port.
    /// </summary>
    public string Summary => Transport switch
    {
        PrinterTransportKind.WindowsPrinter => WindowsPrinterName ?? "-",
        PrinterTransportKind.Serial => $"{PortName} · {BaudRate}",
        _ => $"{Host}:{Port}"
    };

    /// <summary>
    /// Initializer order matters: PaperWidth precedes Columns, whose 58 mm hook would otherwise
    /// overwrite it, and CodePage precedes CodePageCommandNumber, which its hook nulls. A missing
    /// CharsPerLine becomes 32 for 58 mm, else 42.
    /// </summary>
    public static PrinterEditModel From(PrinterDefinitionDto d) => new()
    {
        _original = d,
        Name = d.Name,
        Transport = d.Transport,
        WindowsPrinterName = d.WindowsPrinterName,
        Host = d.Host,
        Port = d.Port.ToString(CultureInfo.InvariantCulture),
        PortName = d.PortName,
        BaudRate = d.BaudRate.ToString(CultureInfo.InvariantCulture),
        PaperWidth = d.PaperWidth,
        CodePage = d.CodePage,
        CutMode = d.CutMode,
        BeepStyle = d.BeepStyle,
        SupportsImages = d.SupportsImages,
        Kind = d.Kind,
        Columns = d.CharsPerLine ?? (d.PaperWidth == PrinterPaperWidth.Mm58 ? 32 : 42),
        CodePageCommandNumber = d.CodePageCommandNumber,
        TextAsImage = d.TextAsImage ?? false
    };

    /// <summary>
    /// The with-expression keeps unedited fields and nulls the connection fields of inactive
    /// transports; Port and BaudRate are always parsed, and text like "abc" falls back to 9100 and
    /// 9600.
    /// </summary>
    public PrinterDefinitionDto ToDto() => _original with
    {
        Name = Name.Trim(),
        Transport = Transport,
        WindowsPrinterName = IsWindows ? WindowsPrinterName?.Trim() : null,
        Host = IsTcp ? Host?.Trim() : null,
        Port = int.TryParse(Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 9100,
        PortName = IsSerial ? PortName?.Trim() : null,
        BaudRate = int.TryParse(BaudRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var baud) ? baud : 9600,
        PaperWidth = PaperWidth,
        CharsPerLine = Columns,
        CodePage = CodePage,
        CodePageCommandNumber = CodePageCommandNumber,
        CutMode = CutMode,
        BeepStyle = BeepStyle,
        SupportsImages = SupportsImages,
        TextAsImage = TextAsImage,
        Kind = Kind
    };
}
