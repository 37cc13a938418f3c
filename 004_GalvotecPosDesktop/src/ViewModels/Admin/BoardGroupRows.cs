using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Board group row for the editor. Keeps the original DTO so fields the editor does not
/// expose survive an edit round-trip.
/// </summary>
public sealed partial class BoardGroupRow : ObservableObject
{
    /// <param name="categories">Everything the menu contains (split mode shows them all).</param>
    public BoardGroupRow(
        MenuBoardGroupDto dto,
        IReadOnlyList<BoardOption> schedules,
        IReadOnlyList<BoardOption> playlists,
        IReadOnlyList<MenuBoardScreenDto> members,
        IReadOnlyList<BoardOption> categories)
    {
        Dto = dto;
        ScheduleOptions = schedules;
        PlaylistOptions = playlists;
        Members = new ObservableCollection<MenuBoardScreenDto>(members);
        _name = dto.Name;
        // A saved id that matches no option falls back to the first option, so opening and saving
        // the row can replace a missing schedule or playlist with the first one offered; an empty
        // list leaves it null.
        _schedule = schedules.FirstOrDefault(o => o.Id == dto.ScheduleId)
                    ?? schedules.FirstOrDefault();
        _playlist = playlists.FirstOrDefault(o => o.Id == dto.PlaylistId)
                    ?? playlists.FirstOrDefault();
        _mode = dto.EffectiveMode;

        // Screen options for the per-category pickers: Automatic first, then the members in
        // left-to-right order with their 1-based position.
        List<BoardOption> memberOptions =
        [
            new(null, "Otomatik"),
        ];
        // Labels use the member order at construction; reordering members later does not renumber
        // them.
        memberOptions.AddRange(members.Select((m, i) => new BoardOption(m.Id, $"{i + 1}. {m.Name}")));
        MemberOptions = memberOptions;

        // When a category appears under more than one screen in the saved assignments, only the
        // first screen listed keeps it, so each category maps to a single screen.
        Dictionary<Guid, Guid> saved = (dto.Assignments ?? [])
            .SelectMany(a => a.CategoryIds.Select(c => (CategoryId: c, a.ScreenId)))
            .GroupBy(x => x.CategoryId)
            .ToDictionary(g => g.Key, g => g.First().ScreenId);

        // Categories without an id cannot be assigned and get no row.
        foreach (BoardOption category in categories
                     .Where(c => c.Id is not null))
        {
            Assignments.Add(new BoardAssignmentRow(
                category, MemberOptions, saved.TryGetValue(category.Id!.Value, out Guid screenId) ? screenId : null));
        }
    }

    public ObservableCollection<BoardAssignmentRow> Assignments { get; } = [];

    /// <summary>Live per-screen preview of the current (unsaved) settings, split mode only.</summary>
    public ObservableCollection<BoardMemberPreview> Previews { get; } = [];

    /// <summary>Builds the members from their names alone, without menu categories.</summary>
    public BoardGroupRow(
        MenuBoardGroupDto dto,
        IReadOnlyList<BoardOption> schedules,
        IReadOnlyList<BoardOption> playlists,
        IReadOnlyList<string> members)
        : this(dto, schedules, playlists,
            members.Select(m => new MenuBoardScreenDto { Id = Guid.NewGuid(), Name = m }).ToList(),
            Array.Empty<BoardOption>())
    {
    }

    /// <summary>The untouched server DTO: the base every change is applied to.</summary>
    public MenuBoardGroupDto Dto { get; }

    public Guid Id => Dto.Id;
    public IReadOnlyList<BoardOption> ScheduleOptions { get; }
    public IReadOnlyList<BoardOption> PlaylistOptions { get; }
    public ObservableCollection<MenuBoardScreenDto> Members { get; }
    public string MembersText => Members.Count == 0
        ? "Hen\u00fcz ekran yok: ekran ayar\u0131ndan bu grubu se\u00e7in."
        : $"{Members.Count} ekran (soldan sağa): " + string.Join(", ", Members.Select(m => m.Name));

    [RelayCommand] private void MoveLeft(Guid screenId) => Move(screenId, -1);
    [RelayCommand] private void MoveRight(Guid screenId) => Move(screenId, 1);

    private void Move(Guid screenId, int delta)
    {
        // A screen id that is not a member gives -1 and the move is ignored, as is a move past
        // either end.
        int from = Members.ToList().FindIndex(m => m.Id == screenId);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= Members.Count) return;
        Members.Move(from, to);
        // Flag only a real change.
        OrderChanged = true;
        OnPropertyChanged(nameof(MembersText));
        // Members is the same collection after Move; raising it lets bindings that read the whole
        // list refresh.
        OnPropertyChanged(nameof(Members));
    }

    /// <summary>Whether the admin changed this group's member order this session.</summary>
    public bool OrderChanged { get; private set; }

    /// <summary>True: members rotate together. False: each shows a different part.</summary>
    public bool Stagger
    {
        get => Mode == MenuBoardGroupMode.Stagger;
        // Setting Stagger to false always selects Split, the only other mode offered.
        set => Mode = value ? MenuBoardGroupMode.Stagger : MenuBoardGroupMode.SplitMenu;
    }

    /// <summary>True: categories are assigned to independent screens.</summary>
    public bool IsSplit => Mode == MenuBoardGroupMode.SplitMenu;

    /// <summary>One-line explanation of what the chosen mode does.</summary>
    public string ModeHint => Mode == MenuBoardGroupMode.SplitMenu
        ? "Menü panosu kategorileri ekranlara ürün sayısına göre dengeli dağılır (soldan sağa menü sırası). Görsel/video sahneleri sırayla gelir; aynı sahne iki ekranda aynı anda görünmez."
        : "Ekranlar aynı anda döner, her biri listedeki bir sonraki sahneyi gösterir. Sahne ekrandan azsa fazladan ekran menünün bir bölümünü gösterir; hiçbir şey tekrar etmez.";

    /// <summary>Automatic + each member, for the per-category pickers.</summary>
    public IReadOnlyList<BoardOption> MemberOptions { get; }

    /// <summary>Warning line when members' screens were created in both orientations, or null.</summary>
    public string? MixedOrientationWarning
    {
        get
        {
            // Counts distinct orientations, so the warning appears only when two or more differ;
            // an empty group gives none.
            int orientations = Members.Select(m => m.Orientation).Distinct().Count();
            return orientations <= 1 ? null : "Bu gruptaki ekranların yönü farklı (yatay ve dikey). Her ekran kendi yönüne göre çizer; yan yana düzgün görünmesi için aynı yönü seçin.";
        }
    }

    public bool HasPreviews => Previews.Count > 0;

    /// <summary>
    /// Previews is filled from outside; callers raise this after changing it so HasPreviews
    /// updates.
    /// </summary>
    internal void RaisePreviews() => OnPropertyChanged(nameof(HasPreviews));

    [RelayCommand] private void SetSplit() => Mode = MenuBoardGroupMode.SplitMenu;
    [RelayCommand] private void SetStagger() => Mode = MenuBoardGroupMode.Stagger;

    /// <summary>One click to clear every explicit pick back to Automatic.</summary>
    [RelayCommand]
    private void ClearAssignments()
    {
        // Index 0 is always the Automatic option built in the constructor.
        foreach (BoardAssignmentRow row in Assignments) row.Screen = MemberOptions[0];
    }

    /// <summary>The assignments as the server expects them.</summary>
    public List<MenuBoardSplitAssignment> AssignmentList() =>
        Assignments
            .Where(a => a.Screen.Id is not null)
            .GroupBy(a => a.Screen.Id!.Value)
            .Select(g => new MenuBoardSplitAssignment
            {
                ScreenId = g.Key,
                CategoryIds = g.Select(a => a.CategoryId).ToList(),
            })
            .ToList();

    /// <summary>Applies the editor values on top of the original DTO (preserving every untouched field).</summary>
    public MenuBoardGroupDto ToDto() =>
        Dto with
        {
            Name = Name.Trim(),
            ScheduleId = Schedule?.Id,
            PlaylistId = Schedule?.Id is null ? Playlist?.Id : null,
            Stagger = Mode == MenuBoardGroupMode.Stagger,
            Mode = Mode,
            Assignments = AssignmentList(),
            Order = Members.Select(m => m.Id).ToList(),
        };

    [ObservableProperty] private string _name;
    [ObservableProperty] private BoardOption? _schedule;
    [ObservableProperty] private BoardOption? _playlist;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Stagger), nameof(IsSplit), nameof(ModeHint))]
    private MenuBoardGroupMode _mode;
}

/// <summary>One menu category and the screen it renders on.</summary>
public sealed partial class BoardAssignmentRow : ObservableObject
{
    public BoardAssignmentRow(BoardOption category, IReadOnlyList<BoardOption> screens, Guid? screenId)
    {
        CategoryId = category.Id!.Value;
        CategoryName = category.Name;
        Screens = screens;
        // A saved screen that is no longer a member finds no match and falls back to Automatic,
        // which sits at index 0; a screens list that is empty would throw here.
        _screen = screens.FirstOrDefault(s => s.Id == screenId) ?? screens[0];
    }

    public Guid CategoryId { get; }
    public string CategoryName { get; }
    public IReadOnlyList<BoardOption> Screens { get; }

    [ObservableProperty] private BoardOption _screen;
}
