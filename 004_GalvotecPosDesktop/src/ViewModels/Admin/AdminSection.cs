using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Ayarlar'ın bir bölümü. <see cref="IsLoaded"/> tek doğruluk kaynağı —
/// <see cref="EnsureLoadedAsync"/> yarışsız tek seferlik yüklemedir.
/// </summary>
public abstract partial class AdminSection : ObservableObject
{
    /// <summary>Sol gezinmede grup başlığı; "" → grupsuz (Genel).</summary>
    public string Group { get; internal set; } = "";

    protected AdminSection(string name, string glyph, PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
    {
        Name = name;
        Glyph = glyph;
        Ctx = ctx;
        Run = run;
    }

    /// <summary>Sol gezinmede gösterilen ad (Dil bölümü kendi dilinde yazar).</summary>
    public string Name { get; }

    /// <summary>Sol gezinme simgesi (Material görsel anahtarı).</summary>
    public string Glyph { get; }

    protected PageContext Ctx { get; }
    protected Func<Func<CancellationToken, Task>, Task<bool>> Run { get; }

    public Galvotec.Pos.Desktop.Services.ILicenseState? License { get; init; }

    protected virtual bool AffectedByLicense => true;
    /// <summary>
    /// With no License assigned, a section that is affected by the licence stays writable; sections
    /// that are not affected are always writable.
    /// </summary>
    public bool CanWrite => AffectedByLicense
        ? (License?.CanManage ?? true) : true;
    public bool IsReadOnly => !CanWrite;
    /// <summary>Sol gezinmede kilit ikonu göster (bölüm bakım modunda kilitli).</summary>
    public virtual bool MenuLocked => false;

    /// <summary>Lisans durumu değişince bağlı UI'ın (kilit/sadece-okunur)
    /// yeniden değerlendirmesi için.</summary>
    internal virtual void RaiseLicenseChanged()
    {
        // These are computed properties, so they must be raised by hand whenever the licence state
        // changes.
        OnPropertyChanged(nameof(CanWrite));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(MenuLocked));
    }

    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private string? _message;
    private Task? _loading;

    /// <summary>Bölüm seçilince çağrılır (yükleme tetikler).</summary>
    public Task EnsureLoadedAsync()
    {
        if (IsLoaded)
            return Task.CompletedTask;

        // A load still running is shared, so concurrent selections await the same Run call instead
        // of starting a second load.
        var current = _loading;
        if (current is { IsCompleted: false })
            return current;

        // A load that finished synchronously is not stored; LoadOnceAsync has already cleared
        // _loading, and storing it would leave a completed task behind.
        var task = LoadOnceAsync();
        if (!task.IsCompleted)
            _loading = task;

        return task;
    }

    private async Task LoadOnceAsync()
    {
        try
        {
            // IsLoaded is set only when Run reports success, so a failed or cancelled load is
            // retried on the next EnsureLoadedAsync call.
            if (await Run(LoadAsync))
                IsLoaded = true;
        }
        finally
        {
            // Cleared on success and on failure, so a faulted load never blocks a later attempt.
            _loading = null;
        }
    }

    /// <summary>Mağazaya özel bölümler için kanca (örn. Yazıcılar cihaz listesi).</summary>
    public virtual Task OnSelectedAsync() => EnsureLoadedAsync();

    /// <summary>
    /// <see cref="Run"/> gövdesi — ortak bağlam Run'da ve try içinde.
    /// </summary>
    protected virtual Task LoadAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Kaydet sonrası saat mesajı (her bölüm aynı biçimde).</summary>
    protected void Saved() => Message = string.Format(Strings.Admin_Saved,
        System.DateTime.Now.ToString("HH:mm:ss", Money.Turkish));
}
