/*
 * Manages the loyalty connection settings screen through the owning connections section. LoadAsync
 * fetches the connection state and Apply copies it into the bound properties. Saving sends the
 * toggle and an optional new key under a ManageSettings approval, then re-applies the returned
 * state and reloads the section overview. Testing only overwrites the status line and reports the
 * message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ayarlar &gt; Bağlantılar &gt; Sadakat: anahtar yönetimi.</summary>
public sealed partial class LoyaltySetupModel : ObservableObject
{
    private readonly ConnectionsAdminSection _owner;

    public LoyaltySetupModel(ConnectionsAdminSection owner) { _owner = owner; }

    [ObservableProperty]
    private bool _moduleEnabled = true;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _apiKey;

    [ObservableProperty]
    private string _keyText = "girilmedi";

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _statusKind = "Info";

    public async Task LoadAsync(CancellationToken ct) => Apply(await _owner.Context.Api.GetLoyaltyConnectionAsync(ct));

    internal void Apply(LoyaltyConnectionDto d)
    {
        ModuleEnabled = d.ModuleEnabled;
        Message = d.Message;
        Enabled = d.Enabled;
        // Clears the typed key after every load or save, so the field starts empty and KeyText
        // only shows whether a key is stored.
        ApiKey = null;
        KeyText = d.HasApiKey ? "kayıtlı ••••" : "girilmedi";
        // Checks run in priority order, so a licence-disabled module hides every later state. For
        // example, a stored key with Enabled false gives Info even if the service is online.
        if (!d.ModuleEnabled) { StatusText = "Sadakat modülü lisansınızda kapalı."; StatusKind = "Warning"; }
        else if (!d.HasApiKey) { StatusText = "Kasa cihaz anahtarı bekleniyor."; StatusKind = "Warning"; }
        else if (!d.Enabled) { StatusText = "Kapalı: Uygulama bakiyesi ödeme tipi gizli."; StatusKind = "Info"; }
        else if (d.Online) { StatusText = "Sadakat servisine bağlı. Uygulama bakiyesi ödeme tipi açık."; StatusKind = "Success"; }
        else { StatusText = "Sadakat servisine ulaşılamıyor."; StatusKind = "Error"; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_owner.CanWrite) { _owner.Say(Strings.Lic_ReadOnly); return; }
        var req = new UpdateLoyaltyConnectionRequest
        {
            Enabled = Enabled,
            ApiKey = string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim()
        };
        LoyaltyConnectionDto? saved = null;
        var ok = await _owner.Runner.Invoke(async ct =>
        {
            var r = await _owner.Context.Approvals.RunAsync(
                Permission.ManageSettings, "Sadakat bağlantısını değiştirme", pin => _owner.Context.Api.SaveLoyaltyConnectionAsync(req, pin, ct), true);
            // saved stays null when approval is not completed, so the method returns before Apply.
            if (r.Completed) { saved = r.Value; }
        });
        if (!ok || saved is null) { return; }
        Apply(saved);
        _owner.Say("Sadakat bağlantısı kaydedildi.");
        // Runs only after a successful save, so the overview reflects the new connection state.
        await _owner.Runner.Invoke(_owner.LoadOverviewAsync);
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        LoyaltyTestResultDto? result = null;
        var ok = await _owner.Runner.Invoke(async ct => { result = await _owner.Context.Api.TestLoyaltyConnectionAsync(ct); });
        if (!ok || result is null) { return; }
        // The test result replaces the status text until the next Apply.
        StatusText = result.Message;
        StatusKind = result.Success ? "Success" : "Error";
        _owner.Say(result.Message);
    }
}
