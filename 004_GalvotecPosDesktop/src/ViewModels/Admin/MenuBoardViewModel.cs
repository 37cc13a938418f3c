/*
 * View models for editing menu board playlists and schedules. Each editor wraps a DTO in
 * observable rows for binding and builds it back through ToDto. ToDto walks the child rows in
 * order and returns the first error string it finds, or a trimmed DTO with a null error; invalid
 * input never throws. Summary texts stay current because the constructors and Add subscribe to
 * change events on the child rows and collections. A schedule editor passes one playlist option
 * list to all of its rule rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Düzenlenebilir oynatma listesi: ad, alt yazı ve sahneler; kartta sahne sayısı + döngü süresi özeti.</summary>
public sealed partial class BoardPlaylistEditor : ObservableObject
{
    /// <summary>
    /// Each scene goes through the row factory and then Add, so every row gets the duration/media
    /// subscription. CollectionChanged is hooked only after the loop, so filling the list at
    /// construction raises no summary notifications.
    /// </summary>
    public BoardPlaylistEditor(MenuBoardPlaylistDto dto, bool isNew, Func<MenuBoardScene, BoardSceneRow> row)
    {
        Id = dto.Id;
        IsNew = isNew;
        _name = dto.Name;
        _ticker = dto.Ticker;
        foreach (var s in dto.Scenes)
            Add(row(s));
        // Sahne eklenip çıkarıldıkça özet yenilensin.
        Scenes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SummaryText));
    }

    public Guid Id { get; }
    public bool IsNew { get; }
    public ObservableCollection<BoardSceneRow> Scenes { get; } = new();

    // Liste kartı özeti: sahne sayısı + döngü süresi.
    public string SummaryText =>
        $"{Scenes.Count} sahne · döngü {Scenes.Sum(s => s.EffectiveSeconds)} sn";

    /// <summary>
    /// The subscription is made before the row joins Scenes. A row added straight to Scenes,
    /// bypassing this method, would not refresh the cycle time when its duration or media changes.
    /// </summary>
    public void Add(BoardSceneRow r)
    {
        // Sahnenin süresi ya da medyası değişince döngü süresi yenilensin.
        r.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(BoardSceneRow.DurationSeconds) or nameof(BoardSceneRow.SelectedMedia))
                OnPropertyChanged(nameof(SummaryText));
        };
        Scenes.Add(r);
    }

    /// <summary>
    /// Checks run in this order: name, then at least one scene, then each scene's own validation.
    /// The first failure is returned, and a blank ticker is stored as null.
    /// </summary>
    public (MenuBoardPlaylistDto? Dto, string? Error) ToDto()
    {
        if (string.IsNullOrWhiteSpace(Name)) return (null, "Listeye bir ad verin.");
        if (Scenes.Count == 0) return (null, "Listede en az bir sahne olmalı.");

        var scenes = new List<MenuBoardScene>();
        foreach (var r in Scenes)
        {
            var (s, err) = r.ToDto();
            if (err != null) return (null, err);
            scenes.Add(s!);
        }
        return (new MenuBoardPlaylistDto
        {
            Id = Id,
            Name = Name.Trim(),
            Ticker = string.IsNullOrWhiteSpace(Ticker) ? null : Ticker.Trim(),
            Scenes = scenes,
        }, null);
    }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string? _ticker;
    [ObservableProperty] private BoardSceneRow? _selectedScene;
}

/// <summary>Takvim kuralı satırındaki bir gün seçeneği (Pzt..Paz).</summary>
public sealed partial class DayToggle : ObservableObject
{
    [ObservableProperty] private bool _isOn;

    /// <summary>
    /// Day is an index from 0 to 6 into DayShort. WeekdaysOnly and WeekendOnly treat 0–4 as
    /// weekdays and 5–6 as the weekend.
    /// </summary>
    public DayToggle(int day, bool isOn) { Day = day; _isOn = isOn; }

    public int Day { get; }
    public string Name => MenuBoardRules.DayShort[Day];
}

/// <summary>Planın düzenlenebilir takvim kuralı satırı.</summary>
public sealed partial class BoardRuleRow : ObservableObject
{
    public BoardRuleRow(MenuBoardScheduleRule r, IReadOnlyList<BoardOption> playlists)
    {
        Playlists = playlists;
        // If the rule's playlist id is not in the options, the first option is used. If there are
        // no options, the value is null, and ToDto will then report a missing playlist.
        _playlist = playlists.FirstOrDefault(p => p.Id == r.PlaylistId) ?? playlists.FirstOrDefault();
        _kind = r.Kind;
        var days = MenuBoardRules.NormalizeDays(r.Days);
        // A null result from NormalizeDays means no day restriction, so all seven toggles start
        // on.
        Days = Enumerable.Range(0, 7).Select(d => new DayToggle(d, days == null || days.Contains(d))).ToList();
        // Onay kutusu her değiştiğinde "her gün / hafta içi / hafta sonu" özeti canlı kurulsun.
        foreach (var d in Days)
            d.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Summary));
        // Minutes are edited as text and are parsed back with ParseHhmm in ToDto.
        _start = MenuBoardRules.Hhmm(r.StartMinute);
        _end = MenuBoardRules.Hhmm(r.EndMinute);
        // DateOnly values become midnight DateTime values for the date pickers. ToDto converts
        // them back with DateOnly.FromDateTime.
        _from = r.From?.ToDateTime(TimeOnly.MinValue);
        _to = r.To?.ToDateTime(TimeOnly.MinValue);
        _label = r.Label;
    }

    public IReadOnlyList<BoardOption> Playlists { get; }
    public IReadOnlyList<DayToggle> Days { get; }

    public bool IsWeekly => Kind == ScheduleRuleKind.Weekly;
    /// <summary>
    /// Covers both DateRange and SpecialDay, so both kinds require a start date.
    /// </summary>
    public bool IsDated => Kind != ScheduleRuleKind.Weekly;

    [RelayCommand] private void SetWeekly() => Kind = ScheduleRuleKind.Weekly;
    [RelayCommand] private void SetDated() => Kind = ScheduleRuleKind.DateRange;
    [RelayCommand] private void SetSpecial() => Kind = ScheduleRuleKind.SpecialDay;

    [RelayCommand] private void EveryDay() { foreach (var d in Days) d.IsOn = true; }
    [RelayCommand] private void WeekdaysOnly() { foreach (var d in Days) d.IsOn = d.Day < 5; }
    [RelayCommand] private void WeekendOnly() { foreach (var d in Days) d.IsOn = d.Day >= 5; }

    public string Summary
    {
        get
        {
            // Every read rebuilds the full DTO, so any invalid field shows "Eksik bilgi" instead
            // of a partial summary.
            var (dto, _) = ToDto();
            return dto == null ? "Eksik bilgi" : $"{Playlist?.Name} · {MenuBoardRules.Summary(dto)}";
        }
    }

    public (MenuBoardScheduleRule? Dto, string? Error) ToDto()
    {
        // Fails when no playlist is selected or the selected option's Id is null.
        if (Playlist?.Id is not Guid playlistId) return (null, "Plan satırında liste seçin.");
        var start = MenuBoardRules.ParseHhmm(Start);
        var end = MenuBoardRules.ParseHhmm(End);
        if (start == null || end == null) return (null, "Saatleri SS:dd biçiminde yazın (ör. 07:00, 11:30).");
        // Days are collected in toggle order (0–6) before they are normalized.
        var days = Days.Where(d => d.IsOn).Select(d => d.Day).ToList();
        if (days.Count == 0) return (null, "En az bir gün seçin.");
        DateOnly? from = null, to = null;
        // Dates are read only for dated kinds, so a weekly rule drops any From/To still held in
        // the fields. An empty To means a single day: From on the 5th with To empty gives a range
        // of the 5th to the 5th.
        if (IsDated)
        {
            if (From == null) return (null, "Tarihli satırda başlangıç tarihi seçin.");
            from = DateOnly.FromDateTime(From.Value);
            to = DateOnly.FromDateTime(To ?? From.Value);
            if (to < from) return (null, "Bitiş tarihi başlangıçtan önce olamaz.");
        }
        return (new MenuBoardScheduleRule
        {
            PlaylistId = playlistId,
            Kind = Kind,
            Days = MenuBoardRules.NormalizeDays(days),
            StartMinute = start.Value,
            EndMinute = end.Value,
            From = from,
            To = to,
            Label = string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
        }, null);
    }

    [NotifyPropertyChangedFor(nameof(Summary))]
    [ObservableProperty] private BoardOption? _playlist;
    // Kind değişince IsWeekly/IsDated gösterim koşulları ve özet değişir.
    [NotifyPropertyChangedFor(nameof(Summary), nameof(IsWeekly), nameof(IsDated))]
    [ObservableProperty] private ScheduleRuleKind _kind;
    [NotifyPropertyChangedFor(nameof(Summary))]
    [ObservableProperty] private string _start;
    [NotifyPropertyChangedFor(nameof(Summary))]
    [ObservableProperty] private string _end;
    [NotifyPropertyChangedFor(nameof(Summary))]
    [ObservableProperty] private DateTime? _from;
    [NotifyPropertyChangedFor(nameof(Summary))]
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private string? _label;
}

public sealed partial class BoardScheduleEditor : ObservableObject
{
    /// <summary>
    /// Unlike rule rows, an unknown default playlist id leaves the default null with no fallback.
    /// The same playlists list is shared by every rule row.
    /// </summary>
    public BoardScheduleEditor(MenuBoardScheduleDto dto, bool isNew, IReadOnlyList<BoardOption> playlists)
    {
        Id = dto.Id;
        IsNew = isNew;
        Playlists = playlists;
        _name = dto.Name;
        _defaultPlaylist = playlists.FirstOrDefault(p => p.Id == dto.DefaultPlaylistId);
        foreach (var r in dto.Rules) Rules.Add(new BoardRuleRow(r, playlists));
    }

    public Guid Id { get; }
    public bool IsNew { get; }
    public IReadOnlyList<BoardOption> Playlists { get; }
    public ObservableCollection<BoardRuleRow> Rules { get; } = new();

    /// <summary>
    /// A schedule with no rules is accepted, unlike a playlist with no scenes. Each rule row is
    /// validated in order, and the first error stops the build.
    /// </summary>
    public (MenuBoardScheduleDto? Dto, string? Error) ToDto()
    {
        if (string.IsNullOrWhiteSpace(Name)) return (null, "Plana bir ad verin.");
        var rules = new List<MenuBoardScheduleRule>();
        foreach (var r in Rules)
        {
            var (rule, err) = r.ToDto();
            if (err != null) return (null, err);
            rules.Add(rule!);
        }
        return (new MenuBoardScheduleDto
        {
            Id = Id,
            Name = Name.Trim(),
            DefaultPlaylistId = DefaultPlaylist?.Id,
            Rules = rules,
        }, null);
    }

    [ObservableProperty] private string _name;
    [ObservableProperty] private BoardOption? _defaultPlaylist;
}
