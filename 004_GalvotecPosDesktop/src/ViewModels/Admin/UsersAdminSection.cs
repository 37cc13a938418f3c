/*
 * Backs the admin screen for users, roles and two security settings: quick PIN login and the admin
 * recovery code. LoadAsync fills Users and Roles, then reads the recovery status and the quick PIN
 * setting. Each successful save calls it again through Run, so the lists show what the server
 * holds. Selecting a user or role copies its fields into editable properties, and the commands
 * send those properties back. _quickPinSyncing separates server-driven changes of QuickPinLogin
 * from clicks, so only clicks are saved.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using static Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Kullanıcılar + roller.
/// </summary>
public sealed partial class UsersAdminSection : AdminSection
{
    /// <summary>
    /// LoadAsync refills Users and Roles in place, so bound lists keep the same collection
    /// instances.
    /// </summary>
    public ObservableCollection<UserDto> Users { get; } = new();
    public ObservableCollection<RoleDto> Roles { get; } = new();
    /// <summary>
    /// Holds one toggle per Permission value for the selected role. OnSelectedRoleChanged rebuilds
    /// it and SaveRoleAsync reads it.
    /// </summary>
    public ObservableCollection<PermissionToggle> RolePermissions { get; } = new();

    /// <summary>
    /// Editing buffer for the user form; a null SelectedUser means SaveUserAsync creates a new
    /// user.
    /// </summary>
    [ObservableProperty] private UserDto? _selectedUser;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private RoleDto? _userRole;
    [ObservableProperty] private bool _userActive = true;
    /// <summary>
    /// Only ever typed locally and cleared after a successful save or reset.
    /// </summary>
    [ObservableProperty] private string _newPin = string.Empty;

    [ObservableProperty] private RoleDto? _selectedRole;
    [ObservableProperty] private string _roleName = string.Empty;
    /// <summary>
    /// Kept as text so the field can be empty or unparseable; SaveRoleAsync sends such text as
    /// null.
    /// </summary>
    [ObservableProperty] private string? _roleMaxDiscount;
    [ObservableProperty] private string? _roleCompLimit;

    // ---------- Hızlı PIN girişi ----------
    [ObservableProperty] private bool _quickPinLogin;
    /// <summary>Sunucudan gelen değeri uygularken anahtarı kaydetmeden çeviririz.</summary>
    private bool _quickPinSyncing;

    // ---------- Yönetici kurtarma kodu ----------
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RecoveryButtonText))]
    private bool _hasRecoveryCode;

    [ObservableProperty] private string? _recoveryStatus;

    /// <summary>Sunucu bu kodu bir daha göstermeyecek: ekranda olanı kaydet ya da yazdır.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGeneratedRecoveryCode))]
    private string? _generatedRecoveryCode;

    /// <summary>
    /// Creation time of GeneratedRecoveryCode, written into the saved file together with the code.
    /// </summary>
    private DateTimeOffset _generatedAt;

    public string QuickPinTitle => "Hızlı PIN girişi";
    public string QuickPinSwitchText => "Kullanıcı seçmeden yalnız PIN ile girişe izin ver";

    /// <summary>Yalnız kasiyer ve garson; yönetici her zaman kullanıcı seçer.</summary>
    public string QuickPinHint =>
        "Yalnız kasiyer ve garson için; yöneticiler her zaman kullanıcı seçer. Kapalıyken herkes önce adını seçer, sonra PIN'ini girer.";

    /// <summary>
    /// The same permission gates both loading and saving the setting.
    /// </summary>
    public bool CanManageQuickPin => Ctx.Session.Has(Permission.ManageSettings);

    private async Task LoadQuickPinAsync(CancellationToken ct)
    {
        // Skips the request without permission; the switch keeps its current value.
        if (!CanManageQuickPin) return;
        try
        {
            var s = await Ctx.Api.GetSecuritySettingsAsync(ct);
            SetQuickPinSilently(s.QuickPinLogin);
        }
        catch (ApiException)
        {
            // An unreadable setting is shown as off, and no save is triggered.
            SetQuickPinSilently(false);
        }
    }

    private void SetQuickPinSilently(bool value)
    {
        // The generated setter raises OnQuickPinLoginChanged synchronously, so the flag must be
        // set around the assignment or a server value or rollback would be saved again. finally
        // clears it even if a handler throws.
        _quickPinSyncing = true;
        try { QuickPinLogin = value; }
        finally { _quickPinSyncing = false; }
    }

    partial void OnQuickPinLoginChanged(bool value)
    {
        if (_quickPinSyncing) return;
        // Fire-and-forget, because the change hook cannot await; SaveQuickPinAsync does its own
        // rollback.
        _ = SaveQuickPinAsync(value);
    }

    internal async Task SaveQuickPinAsync(bool value)
    {
        // Without permission the switch is flipped back silently and nothing is sent.
        if (!CanManageQuickPin) { SetQuickPinSilently(!value); return; }

        // Defaults to the state before the click, so any failure puts the switch back where it
        // was.
        var applied = !value;
        var ok = await Run(async ct =>
        {
            var r = await Ctx.Approvals.RunAsync(
                Permission.ManageSettings, "Hızlı PIN girişi",
                p => Ctx.Api.UpdateSecuritySettingsAsync(
                    new UpdateSecuritySettingsRequest { QuickPinLogin = value }, p, ct));
            // An unfinished approval throws, so the delegate ends before applied is updated.
            if (!r.Completed) throw new OperationCanceledException();

            // Sunucunun uyguladığı hüküm esas; seçimimize değil
            applied = r.Value.QuickPinLogin;
        });

        // Example: the switch is turned on (value true) but the server answers QuickPinLogin
        // false. ok is true and applied is false, so the switch shows off and the message says it
        // was turned off.
        SetQuickPinSilently(ok ? applied : !value);
        if (ok) Message = applied ? "Hızlı PIN girişi açıldı." : "Hızlı PIN girişi kapatıldı.";
    }

    public string PinFieldHint => "Boş bırakıp \"PIN sıfırla\"ya basarsanız 6 haneli geçici PIN üretilir.";

    public string RecoveryCardTitle => "Yönetici kurtarma kodu";

    public string RecoveryCardHint =>
        "Yönetici PIN'i unutulursa internet olmadan da içeri girmeyi sağlar. Kodu yazdırıp Kurtarma Kiti'yle birlikte güvenli bir yerde saklayın.";

    /// <summary>Yönetici PIN'i şifredir; üretmek için gereken yetki de budur.</summary>
    public bool CanManageRecoveryCode => Ctx.Session.Has(Permission.ManageSettings);

    public string RecoveryButtonText =>
        HasRecoveryCode ? "Yeni kod oluştur" : "Kurtarma kodu oluştur";

    /// <summary>
    /// Becomes true once a code has been created here; GeneratedRecoveryCode is not cleared in this
    /// class.
    /// </summary>
    public bool HasGeneratedRecoveryCode => !string.IsNullOrEmpty(GeneratedRecoveryCode);

    private async Task LoadRecoveryAsync(CancellationToken ct)
    {
        // Yetkisi yoksa istek 403 döner, atlayalım
        if (!CanManageRecoveryCode) return;
        try
        {
            var s = await Ctx.Api.GetAdminRecoveryCodeStatusAsync(ct);
            // Status text needs both Exists and a CreatedAt. CreatedBy is appended after a
            // separator only when present, and Exists without CreatedAt falls to the "no code yet"
            // text.
            HasRecoveryCode = s.Exists;
            RecoveryStatus = s.Exists && s.CreatedAt is { } createdAt
                ? string.Format(Money.Turkish, "Kurtarma kodu var (oluşturma: {0:dd.MM.yyyy HH:mm}{1}).",
                    createdAt.ToLocalTime(),
                    s.CreatedBy is null ? "" : " · " + s.CreatedBy)
                : "Henüz kurtarma kodu yok. Bir tane oluşturmanızı öneririz.";
        }
        catch (ApiException)
        {
            // Bilgi satırı okunamadığı için boş kalır
            RecoveryStatus = null;
        }
    }

    [RelayCommand]
    private async Task CreateRecoveryCodeAsync()
    {
        // Without permission the command does nothing.
        if (!CanManageRecoveryCode) return;

        AdminRecoveryCodeDto? created = null;
        var ok = await Run(async ct =>
        {
            var r = await Ctx.Approvals.RunAsync(
                Permission.ManageSettings, "Kurtarma kodu oluşturma",
                async p => await Ctx.Api.CreateAdminRecoveryCodeAsync(p, ct));
            if (!r.Completed) throw new OperationCanceledException();
            created = r.Value;
        });

        // created stays null when approval was not completed or the request failed, and then
        // nothing is shown.
        if (ok && created is not null)
        {
            GeneratedRecoveryCode = created.Code;
            // Kept for SaveRecoveryCodeAsync, because the document records when the code was made.
            _generatedAt = created.CreatedAt;
            Message = "Yeni kurtarma kodu oluşturuldu. Önceki kod artık geçersiz. Kodu yazdırın ya da dosyaya kaydedin; bir daha gösterilmez.";
            // Reloads without a token so HasRecoveryCode and the button text reflect the new code.
            await LoadRecoveryAsync(CancellationToken.None);
        }
    }

    [RelayCommand]
    private async Task SaveRecoveryCodeAsync()
    {
        var code = GeneratedRecoveryCode;
        // There is nothing to save until a code has been created in this section.
        if (code is null) return;

        var path = await Ctx.Dialogs.PickSaveFileAsync(
            "Pelrito-yonetici-kurtarma-kodu.txt", "Metin dosyası|*.txt");
        // A cancelled dialog gives an empty or null path, and then nothing is written.
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            await WriteRecoveryFile(
                path, PinRecoveryTexts.RecoveryCodeDocument(code, _generatedAt));
            // On success the written path is shown as the message.
            Message = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and translated; other exceptions propagate.
            Message = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Settable so the file write can be replaced. The default writes UTF-8 with a byte order mark.
    /// </summary>
    internal Func<string, string, Task> WriteRecoveryFile { get; set; } =
        (path, text) => System.IO.File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(true));

    public UsersAdminSection(PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Admin_Users, "\uE716", ctx, run) { }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Both lists are fetched before either collection is cleared, so a failed request leaves
        // the old lists in place.
        var users = await Ctx.Api.GetUsersAsync(ct);
        var roles = await Ctx.Api.GetRolesAsync(ct);

        Users.Clear(); foreach (var u in users) Users.Add(u);
        Roles.Clear(); foreach (var r in roles) Roles.Add(r);

        // Keeps the existing role selection; the first role is chosen only when none is selected.
        SelectedRole ??= Roles.FirstOrDefault();

        // Both loads catch ApiException themselves, so a failure there does not fail the whole
        // section load.
        await LoadRecoveryAsync(ct);
        await LoadQuickPinAsync(ct);
    }

    partial void OnSelectedUserChanged(UserDto? value)
    {
        // Deselecting clears the form, with the active flag defaulting to true.
        UserName = value?.Name ?? string.Empty;
        UserRole = Roles.FirstOrDefault(r => r.Id == value?.RoleId);
        UserActive = value?.IsActive ?? true;
        // PIN asla sunucudan gelmez
        NewPin = string.Empty;
    }

    [RelayCommand]
    private void NewUser()
    {
        // Setting null runs OnSelectedUserChanged, which clears the fields; the role then defaults
        // to the first role instead of none.
        SelectedUser = null;
        UserName = string.Empty;
        UserRole = Roles.FirstOrDefault();
        UserActive = true;
    }

    [RelayCommand]
    private async Task SaveUserAsync()
    {
        // Name and role are required for both create and update.
        if (string.IsNullOrWhiteSpace(UserName) || UserRole is null)
        {
            Message = Strings.Admin_UserInvalid; return;
        }

        // A new user needs a PIN of 4 to 8 ASCII digits. For example, "123" and "12a4" are
        // rejected and "1234" passes.
        if (SelectedUser is null)
        {
            // ---------- YENİ KULLANICI ----------
            // PIN zorunlu
            if (NewPin.Length is < 4 or > 8 || !NewPin.All(char.IsAsciiDigit))
            {
                Message = Strings.Pin_TooShort; return;
            }

            var ok = await Run(async ct =>
                await Ctx.Api.CreateUserAsync(new CreateUserRequest
                {
                    Name = UserName.Trim(),
                    Pin = NewPin,
                    RoleId = UserRole.Id
                }, ct));

            // On failure the typed PIN stays in the field for another attempt.
            if (!ok) return;
            NewPin = string.Empty;
            await Run(LoadAsync);
            Saved();
            return;
        }

        // ---------- MEVCUT KULLANICI ----------
        var id = SelectedUser.Id;

        // Yeni PIN alanı doluysa girdiyi önden doğrula
        var pin = NewPin.Trim();
        // An empty PIN keeps the current one. A non-empty PIN is validated before any request, so
        // bad input updates nothing.
        if (pin.Length > 0 && (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit)))
        {
            Message = Strings.Pin_TooShort; return;
        }

        var ok2 = await Run(async ct =>
        {
            await Ctx.Api.UpdateUserAsync(id, new UpdateUserRequest
            {
                Name = UserName.Trim(),
                RoleId = UserRole.Id,
                IsActive = UserActive
            }, ct);
        });

        // After the profile update, a filled PIN goes to ResetPinCoreAsync, which reloads and
        // reselects by itself, so Saved is not called on that path.
        if (!ok2) return;

        // PIN ayrı uç noktadır
        if (pin.Length > 0) { await ResetPinCoreAsync(); return; }

        NewPin = string.Empty;
        await Run(LoadAsync);
        Saved();
    }

    [RelayCommand]
    private async Task UnlockUserAsync()
    {
        var u = SelectedUser;
        // Only a locked user can be unlocked.
        if (u is null || !u.IsLocked) return;

        var ok = await Run(async ct =>
            await Ctx.Api.UnlockUserAsync(u.Id, ct));

        if (!ok) return;
        await Run(LoadAsync);
        // The reload puts new objects into Users, so the user is found again by Id to keep the
        // selection.
        SelectedUser = Users.FirstOrDefault(x => x.Id == u.Id);
        Message = string.Format(Strings.Admin_UserUnlocked, u.Name);
    }

    [RelayCommand]
    private Task ResetPinAsync() => ResetPinCoreAsync();

    private async Task ResetPinCoreAsync()
    {
        var u = SelectedUser;
        if (u is null) return;

        var pin = NewPin.Trim();
        // Validated here as well, because the ResetPin command reaches this method without going
        // through SaveUserAsync.
        if (pin.Length > 0 && (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit)))
        {
            Message = Strings.Pin_TooShort; return;
        }

        ResetPinResponse? response = null;
        var ok = await Run(async ct =>
        {
            // A PIN reset needs ManageUsers approval. An empty field sends a null NewPin, which
            // leaves the server to choose the PIN.
            var r = await Ctx.Approvals.RunAsync(
                Permission.ManageUsers, Admin_ResetPin,
                async p => await Ctx.Api.ResetUserPinAsync(u.Id, new ResetPinRequest
                {
                    NewPin = pin.Length == 0 ? null : pin
                }, p, ct));

            if (!r.Completed) throw new OperationCanceledException();
            response = r.Value;
        });

        if (!ok) return;

        NewPin = string.Empty;
        Message = Strings.Admin_PinReset;

        // Geçici PIN bir daha gösterilmiyor; kaçırmayalım
        var temp = response?.TemporaryPin;
        // A returned TemporaryPin is shown once in a dialog before the reload.
        if (temp is not null)
            await Ctx.Dialogs.ShowMessageAsync("PIN sıfırlandı",
                string.Format("{0} için geçici PIN: {1}\n\nBu PIN'i kişiye söyleyin. İlk girişte kendi PIN'ini belirlemesi istenecek. Geçici PIN bir daha gösterilmez.",
                              u.Name, temp), false);

        await Run(LoadAsync);
        // Reselects by Id after the reload, as in UnlockUserAsync.
        SelectedUser = Users.FirstOrDefault(x => x.Id == u.Id);
    }

    // ---------- ROLLER ----------

    partial void OnSelectedRoleChanged(RoleDto? value)
    {
        RoleName = value?.Name ?? string.Empty;
        // Limits are shown with at most two decimals and trailing zeros dropped, using
        // Money.Turkish formatting; a missing limit gives null.
        RoleMaxDiscount = value?.MaxDiscountPercent?.ToString("0.##", Money.Turkish);
        RoleCompLimit = value?.DailyCompLimit?.ToString("0.##", Money.Turkish);

        RolePermissions.Clear();
        // Builds one toggle per enum value, checked when the role contains it; with no role
        // selected, all toggles are unchecked.
        foreach (var p in Enum.GetValues<Permission>())
            RolePermissions.Add(new PermissionToggle(p, value?.Permissions.Contains(p) == true));
    }

    [RelayCommand]
    private void ApplyRoleTemplate(string? key)
    {
        // An unknown or null key leaves the form unchanged.
        var template = RoleTemplate.Find(key);
        if (template is null) return;

        // The template replaces all toggles and both limits, including limits the template leaves
        // empty.
        foreach (var toggle in RolePermissions)
            toggle.IsChecked = template.Permissions.Contains(toggle.Permission);

        RoleMaxDiscount = template.MaxDiscountPercent?.ToString("0.##", Money.Turkish);
        RoleCompLimit = template.DailyCompLimit?.ToString("0.##", Money.Turkish);

        // Fills the name only when it is empty, so a name already typed is kept.
        if (string.IsNullOrWhiteSpace(RoleName))
            RoleName = template.Name;
    }

    [RelayCommand]
    private async Task SaveRoleAsync(string? mode)
    {
        if (string.IsNullOrWhiteSpace(RoleName)) return;
        // Mode "new" forces creation even while a role is selected, so the form can be saved as a
        // new role; a null id means create.
        var isNew = mode == "new" || SelectedRole is null;

        // Empty or unparseable text is sent as null rather than rejected.
        decimal? discount = Money.TryParse(RoleMaxDiscount, out var d) ? d : null;
        decimal? limit = Money.TryParse(RoleCompLimit, out var d2) ? d2 : null;

        var req = new RoleRequest
        {
            Name = RoleName.Trim(),
            MaxDiscountPercent = discount,
            DailyCompLimit = limit,
            Permissions =
                [.. RolePermissions.Where(p => p.IsChecked).Select(p => p.Permission)]
        };

        // When isNew is false, SelectedRole is non-null by the test above.
        var ok = await Run(async ct =>
            await Ctx.Api.SaveRoleAsync(isNew ? null : SelectedRole!.Id, req, ct));

        if (ok)
        {
            await Run(LoadAsync);
            Saved();
        }
    }
}
