/*
 * Decides whether this till's own version is older than the minimum client version a store server
 * reports, and exposes UpdateRequired, MinVersion and Message as observable properties. The local
 * version is parsed once at construction, from the help screen's app version or an injected
 * string. Each Report call parses the server minimum, compares, and sets all three properties
 * together, through the UI dispatcher when one is given.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Services.Update;
public sealed partial class ClientCompatibility : ObservableObject, IClientCompatibility
{
    private readonly IUiDispatcher? _ui;

    // Yerel sürüm bir kez çözülür — Yardım ekranında gösterilen sürümle aynı kaynaktan.
    private readonly Version? _currentVersion;

    [ObservableProperty]
    private bool _updateRequired;

    [ObservableProperty]
    private string? _minVersion;

    [ObservableProperty]
    private string? _message;

    public ClientCompatibility(IUiDispatcher? ui = null)
        : this(ui, HelpViewModel.AppVersion) { }

    /// <summary>Test dikişi: yerel sürüm enjekte edilir.</summary>
    internal ClientCompatibility(IUiDispatcher? ui, string currentVersion)
    {
        _ui = ui;
        _currentVersion = ParseVersion(currentVersion);
    }
    public void Report(string minClientVersion)
    {
        // Blank input and a minimum equal to the last applied one are ignored; MinVersion changes
        // only inside Apply, so a posted report still waiting on the UI thread does not count yet.
        if (string.IsNullOrWhiteSpace(minClientVersion) || minClientVersion == MinVersion)
            return;
        Version? min = ParseVersion(minClientVersion);
        // If either side fails to parse, no update is required: local 1.1.42 against "1.1.43-beta"
        // compares 1.1.42 < 1.1.43 and sets required.
        var required = min is not null && _currentVersion is not null && _currentVersion < min;
        if (_ui is null) { Apply(); return; }
        _ui.Post(Apply);

        void Apply()
        {
            MinVersion = minClientVersion;
            UpdateRequired = required;
            Message = required
                ? $"Mağaza sunucusu en az {minClientVersion} sürümünü istiyor; kasa yazılımı (sürüm {_currentVersion}) bu mağaza sunucusu için eski. Mağaza sunucusunu veya kasa güncelleyicisini güncelleyin."
                : null;
        }
    }

    /// <summary>Sürüm ayrıştırma: <c>MAJOR.MINOR.BUILD</c> çekirdeği alınır,
    /// 4-parçalı dize (<c>1.1.42.0</c>) de ayrışır; noktasız dize <c>.0</c>
    /// ile tamamlanır. Pre-release ve derleme son eklerini atar
    /// (<c>1.1.43-beta</c> → 1.1.43).</summary>
    internal static Version? ParseVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var core = v.Trim().Split('+')[0].Split('-')[0];
        var padded = core.Count(c => c == '.') == 0 ? core + ".0" : core;
        if (!Version.TryParse(padded, out var raw)) return null;
        return new Version(raw.Major, raw.Minor, Math.Max(0, raw.Build));
    }
}
