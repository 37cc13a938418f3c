/*
 * Lets an admin choose which stations receive a product's order slip. The product's own choice
 * wins; otherwise the group's choice applies, and otherwise the single default station applies.
 * The constructor builds one option per station and hands each the Toggle callback. Toggle and
 * BackToGroup change _own, and every change goes through Refresh, which recomputes the option
 * flags, Summary, Warning and Note.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Printing;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Ürünün sipariş fişinin hangi istasyonlara gideceğini seçtiren model. Ürüne
/// özel seçim yoksa grubun seçimi, o da yoksa varsayılan istasyon geçerli.
/// </summary>
public sealed partial class PrinterPickerModel : ObservableObject
{
    private readonly PrintingSettingsDto _settings;
    private readonly Dictionary<string, string> _stations;
    private readonly string _ownText;
    private readonly IReadOnlyList<string> _group;
    private readonly string? _groupName;
    /// <summary>
    /// The product's own stations; when empty, the group's stations or the default station apply
    /// instead.
    /// </summary>
    private readonly List<string> _own;

    public ObservableCollection<PrinterPickerOption> Options { get; } = new();

    public PrinterPickerModel(PrintingSettingsDto settings,
        IEnumerable<string> groupStations, IEnumerable<string> productStations,
        string? groupName = null, string? ownText = null)
    {
        _settings = settings;
        _stations = new Dictionary<string, string>(settings.Routing.Stations, StringComparer.OrdinalIgnoreCase);
        _ownText = ownText ?? "Bu üründe seçildi";
        _group = Clean(groupStations);
        _own = Clean(productStations).ToList();
        _groupName = groupName;

        // Names of label printers: routing stations pointing at them are not offered, unless the
        // product or group selection already lists them.
        var label = settings.Printers.Where(p => p.Kind == PrinterKind.Label)
            .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Routing stations come first, sorted by current culture, then own and group stations;
        // duplicates are dropped case-insensitively, so the first spelling wins.
        foreach (var station in settings.Routing.Stations.Where(kv => !label.Contains(kv.Value)).Select(kv => kv.Key)
                .OrderBy(n => n, StringComparer.CurrentCulture)
            .Concat(_own)
            .Concat(_group)
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Options.Add(new PrinterPickerOption(station, Toggle));
        }
        Refresh();
    }

    /// <summary>
    /// A copy of _own, so callers cannot change the selection; an empty list means the product
    /// follows its group.
    /// </summary>
    public IReadOnlyList<string> RequestStations => _own.ToList();

    /// <summary>Seçim ürüne mi ait, yoksa gruptan mı devralınıyor.</summary>
    public bool HasOwnSelection => _own.Count > 0;

    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string? _warning;
    [ObservableProperty] private string? _note;

    private static List<string> Clean(IEnumerable<string> names) => names
        .Where(n => !string.IsNullOrWhiteSpace(n))
        .Select(n => n.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Ürüne özel seçim yoksa önce grubun seçimi devralınır, sonra tıklanan
    /// istasyon eklenir ya da çıkarılır.
    /// </summary>
    private void Toggle(PrinterPickerOption option)
    {
        // Inheriting first turns the first click into an edit of the group's choice. With group
        // [A] and empty _own, clicking B gives [A, B]. Clicking A gives an empty list, which falls
        // back to the group again.
        if (_own.Count == 0) _own.AddRange(_group);   // gruptan devral
        var index = _own.FindIndex(n => n.Equals(option.Station, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _own.RemoveAt(index); else _own.Add(option.Station);
        Refresh();
    }

    [RelayCommand]
    private void BackToGroup()
    {
        _own.Clear();
        Refresh();
    }

    private void Refresh()
    {
        var singleFrom = _own.Count == 0;                       // kimse seçmediyse grup geçerli
        // With no own stations the group applies, or, if the group is empty, the routing default
        // station alone.
        var effective = singleFrom
            ? (_group.Count > 0 ? (IReadOnlyList<string>)_group : new[] { _settings.Routing.DefaultStation })
            : _own;
        var effectiveSet = effective.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var option in Options)
        {
            var marked = effectiveSet.Contains(option.Station);
            option.IsOwn = marked && !singleFrom;
            option.IsFromGroup = marked && singleFrom;
            // A missing printer outranks the own or group text, so a marked station without a
            // printer still reports that it has no printer.
            option.StateText = !HasPrinter(option.Station) ? "Yazıcısı yok" :
                option.IsOwn ? _ownText :
                option.IsFromGroup ? "Gruptan geliyor" : null;
        }

        // Only stations with a printer count; if none remain, the slip goes to the cashier
        // printer, which Warning and Summary both report.
        var routed = effective.Where(HasPrinter).ToList();
        Warning = routed.Count == 0
            ? "Yazıcı seçilmedi. Bu ürünün sipariş fişi kasa yazıcısına düşer; mutfak görmez."
            : null;

        Summary = routed.Count == 0
            ? "Sipariş fişi: kasa yazıcısı"
            : "Sipariş fişi: " + string.Join(" ve ", routed.Select(Upper));

        // With several own stations, the note names the first as the stock source. Otherwise it
        // says the product differs when the own list differs from a non-empty group list, compared
        // in order and case-insensitively.
        Note = !singleFrom && _own.Count > 1
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "Stok {0} deposundan düşer.", Upper(_own[0]))
            : !singleFrom && _group.Count > 0 && !_group.SequenceEqual(_own, StringComparer.OrdinalIgnoreCase)
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} grubu {1} yazıcısına gidiyor; bu ürün farklı.",
                    _groupName ?? "Bu ürünün", string.Join(" ve ", _group.Select(Upper)))
                : null;

        // Both are computed from _own, so their change has to be raised by hand here.
        OnPropertyChanged(nameof(HasOwnSelection));
        OnPropertyChanged(nameof(RequestStations));
    }

    private bool HasPrinter(string station) =>
        _stations.TryGetValue(station, out var printer) && !string.IsNullOrWhiteSpace(printer);

    /// <summary>
    /// Turkish casing is used so that i becomes İ in displayed station names.
    /// </summary>
    private static string Upper(string s) => s.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
}
