using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Kara liste: aranınca uyarı çıkan numaralar. Kayıtların son geçerlilik tarihi yoktur;
/// 24 ayda bir gözden geçirilmeleri istenir ("Hâlâ geçerli" ya da "Kaldır").
/// </summary>
public sealed partial class BlockedCallersAdminSection : AdminSection
{
    public ObservableCollection<BlockedCallerRow> Items { get; } = new();

    /// <summary>Arama kutusu: telefon numarası.</summary>
    [ObservableProperty] private string _search = string.Empty;
    /// <summary>Gözden geçirme vadesi gelmiş kayıt sayısı (özet kutusu).</summary>
    [ObservableProperty] private int _reviewDueCount;
    [ObservableProperty] private BlockedCallerRow? _selected;
    /// <summary>Seçilen satırın gerekçesi — kutuya açılınca kayıttan dolar.</summary>
    [ObservableProperty] private string? _reasonEdit;

    /// <summary>Yeni numara ekleme formu açık mı.</summary>
    [ObservableProperty] private bool _isAdding;
    /// <summary>Yeni ekleme formu: telefon.</summary>
    [ObservableProperty] private string _newPhone = string.Empty;
    /// <summary>Yeni ekleme formu: gerekçe.</summary>
    [ObservableProperty] private string? _newReason;

    /// <summary>Ara boş çıktı mı — "sonuç yok"/"hiç kayıt yok" ayrımı için.</summary>
    [ObservableProperty] private bool _searchedNoMatch;

    public BlockedCallersAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base("Kara liste", "\uE8F8", ctx, run)
    {
    }

    /// <summary>Gerekçe alanının en çok uzunluğu.</summary>
    public int ReasonMax => 120;

    public bool HasReviewDue => ReviewDueCount > 0;
    /// <summary>Özet kutusunun yazısı.</summary>
    public string ReviewDueText =>
        string.Format(Money.Turkish, "{0} kayıt 24 aydır gözden geçirilmedi. Her biri için \"Hâlâ geçerli\" ya da \"Kaldır\" seçin.", ReviewDueCount);

    /// <summary>Liste boş ve arama boş dönmedi: "hiç kayıt yok" durumu. Arama boş
    /// döndüyse <see cref="SearchedNoMatch"/> anlatır.</summary>
    public bool IsEmpty => Items.Count == 0 && !SearchedNoMatch;

    public bool HasSelection => Selected is not null;
    /// <summary>Çalışma alanında gösterilecek bir şey yok — numara seçilmemiş ve
    /// ekleme formu da açık değil.</summary>
    public bool ShowSelectHint => !HasSelection && !IsAdding;

    protected override Task LoadAsync(CancellationToken ct)
        => LoadCoreAsync(ct);

    /// <summary>Ara ve temizle aynı yüklemeyi kullanır; özet sayısı da oradan gelir.</summary>
    [RelayCommand]
    private Task SearchAsync() => Run(LoadCoreAsync);

    [RelayCommand]
    private Task ClearSearchAsync()
    {
        Search = string.Empty;
        return Run(LoadCoreAsync);
    }

    private async Task LoadCoreAsync(CancellationToken ct)
    {
        var phone = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim();
        var list = await Ctx.Api.GetBlockedCallersAsync(phone, ct);

        // The id is read before Items.Clear(), because clearing may reset Selected through the
        // bound list.
        var keep = Selected?.Dto.Id;
        Items.Clear();
        foreach (var dto in list.Items)
        {
            Items.Add(new BlockedCallerRow(dto));
        }

        ReviewDueCount = list.ReviewDueCount;
        // This is only true when a search was made and nothing came back, so the empty list
        // without a search is still shown as "no records at all".
        SearchedNoMatch = phone is not null && Items.Count == 0;
        // Keeps the previously selected record if it still appears after the reload. Otherwise,
        // during a search the first match is selected so that a single hit opens directly, and
        // with no search the selection is cleared.
        Selected = Items.FirstOrDefault(i => i.Dto.Id == keep) ?? (phone is null ? null : Items.FirstOrDefault());
        // IsEmpty is a computed property that depends on Items.Count, and Items changes do not
        // raise it, so it has to be notified by hand after every reload.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void StartAdd()
    {
        // Seçim yeni kaydı gölgelemesin; arama kutusunda rakam varsa numara forma taşınır.
        Selected = null;
        // The search text is carried over only if it has at least one ASCII digit. For example,
        // "0532 111" becomes the NewPhone, while "abc" leaves it empty.
        NewPhone = Search.Any(char.IsAsciiDigit) ? Search.Trim() : string.Empty;
        NewReason = null;
        IsAdding = true;
    }

    [RelayCommand]
    private void CancelAdd() => IsAdding = false;

    /// <summary>Yeni kayıt için istemci denetimi: 10–15 rakam, gerekçe en çok 120 karakter.</summary>
    internal string? ValidateNew()
    {
        // Only ASCII digits are counted, so spaces, dashes and a leading "+" are allowed. For
        // example, "+90 532 111 22 33" has 12 digits and passes. The server receives the trimmed
        // text unchanged.
        var digits = NewPhone.Count(char.IsAsciiDigit);
        if (digits is < 10 or > 15)
        {
            return "Telefon numarası 10–15 rakam olmalı.";
        }

        // The limit is the same as ReasonMax, and it is checked before trimming.
        if (NewReason is { Length: > 120 })
        {
            return "Gerekçe en çok 120 karakter olabilir.";
        }

        return null;
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var err = ValidateNew();
        if (err is not null) { Message = err; return; }

        BlockedCallerDto? added = null;
        var request = new AddBlockedCallerRequest
        {
            Phone = NewPhone.Trim(),
            Reason = string.IsNullOrWhiteSpace(NewReason) ? null : NewReason.Trim(),
        };
        // If Run reports a failure or the API returns no record, the form stays open with its
        // input, so the user can try again.
        if (!await Run(async ct =>
        {
            added = await Ctx.Api.AddBlockedCallerAsync(request, ct);
        }) || added is null)
        {
            return;
        }

        IsAdding = false;
        // The search is cleared first so that the reload returns the whole list and the new record
        // is guaranteed to be in it.
        Search = string.Empty;
        NewPhone = string.Empty;
        await Run(LoadCoreAsync);
        // This runs after the reload, because the new row only exists in Items once LoadCoreAsync
        // has refilled it. If the reload failed, the selection stays null.
        Selected = Items.FirstOrDefault(i => i.Dto.Id == added.Id);
        Message = "Numara kara listeye eklendi.";
    }

    [RelayCommand]
    private async Task StillValidAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }

        if (ReasonEdit is { Length: > 120 })
        {
            Message = "Gerekçe en çok 120 karakter olabilir.";
            return;
        }

        // Gerekçe boş ya da değişmemişse null gönderilir.
        var reason = string.IsNullOrWhiteSpace(ReasonEdit) || ReasonEdit.Trim() == row.Dto.Reason
            ? null
            : ReasonEdit.Trim();

        if (!await Run(ct => Ctx.Api.ReviewBlockedCallerAsync(
            row.Dto.Id,
            new ReviewBlockedCallerRequest { Reason = reason },
            ct)))
        {
            return;
        }

        await Run(LoadCoreAsync);
        Message = "Gözden geçirildi: 24 ay sonra yeniden sorulur.";
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync(
            "Kara listeden kaldır",
            "Bu numara kara listeden çıkarılsın mı? Arayınca uyarı çıkmaz; kayıt silinir.",
            "Evet, kaldır",
            null,
            true))
        {
            return;
        }

        if (!await Run(ct => Ctx.Api.RemoveBlockedCallerAsync(row.Dto.Id, ct)))
        {
            return;
        }

        // The selection is cleared before the reload, so the kept id does not point at the deleted
        // record.
        Selected = null;
        await Run(LoadCoreAsync);
        Message = "Numara kara listeden kaldırıldı.";
    }

    partial void OnSelectedChanged(BlockedCallerRow? value)
    {
        // Opening a record refills the reason box from the stored reason and closes the add form,
        // so the work area shows only one of the two.
        ReasonEdit = value?.Dto.Reason;
        if (value is not null)
        {
            IsAdding = false;
        }
        // HasSelection and ShowSelectHint are computed, so they are raised here by hand.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowSelectHint));
    }

    partial void OnReviewDueCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasReviewDue));
        OnPropertyChanged(nameof(ReviewDueText));
    }

    /// <summary>
    /// ShowSelectHint depends on IsAdding as well as on the selection.
    /// </summary>
    partial void OnIsAddingChanged(bool value) => OnPropertyChanged(nameof(ShowSelectHint));
}

/// <summary>
/// Listedeki bir satır: kaydı ve ekranda gösterilen yazıları taşır.
/// </summary>
public sealed record BlockedCallerRow(BlockedCallerDto Dto)
{
    /// <summary>Gerekçe; yazılmamışsa yer tutucu.</summary>
    public string ReasonText =>
        string.IsNullOrWhiteSpace(Dto.Reason) ? "(gerekçe yazılmamış)" : Dto.Reason!;

    /// <summary>Eklenme tarihi ve ekleyen.</summary>
    public string AddedText
        => Dto.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy", Money.Turkish) + (Dto.CreatedBy is null ? "" : $" · {Dto.CreatedBy}");

    public string AddedLine => $"Eklenme: {AddedText}";

    /// <summary>Vade gelmişse uyarı, yoksa vadenin ayı.</summary>
    public string ReviewText =>
        Dto.ReviewDue ? "Şimdi gözden geçirin" : Dto.ReviewDueAt.ToLocalTime().ToString("MM.yyyy", Money.Turkish);

    /// <summary>Son gözden geçirme tarihi ve yapan; hiç geçirilmemişse ayrı yazı.</summary>
    public string LastReviewText => Dto.ReviewedAt is { } reviewedAt
        ? string.Format(Money.Turkish, "Son gözden geçirme: {0} · {1}", reviewedAt.ToLocalTime().ToString("dd.MM.yyyy", Money.Turkish), Dto.ReviewedBy ?? "—")
        : "Henüz gözden geçirilmedi";

    public bool ReviewDue => Dto.ReviewDue;
}
