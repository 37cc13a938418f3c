/*
 * View-model rows for the menu board admin screens. BoardMediaOption and MenuBoardScreenRow wrap
 * DTOs with display text, and MenuBoardScreenRow adds a selection flag. BoardSceneRow loads one
 * MenuBoardScene into observable, editable state. Its CategoryToggle items re-raise its Summary
 * when switched. ToDto turns the edited state back into a scene, or into a validation message when
 * a required pick is missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed record BoardMediaOption(MenuBoardMediaDto Dto)
{
    /// <summary>
    /// Joins the name, media kind and orientation with middle dots; ToString returns the same text
    /// so any ToString-based display matches this label.
    /// </summary>
    public string Name => $"{Dto.Name} · {(Dto.Kind == MediaKind.Video ? "video" : "görsel")} · {(Dto.IsPortrait ? "dikey" : "yatay")}";

    public override string ToString() => Name;
}

public sealed partial class MenuBoardScreenRow(MenuBoardScreenDto dto, string statusText, int tone) : ObservableObject
{
    public MenuBoardScreenDto Dto { get; } = dto;

    public Guid Id => Dto.Id;

    public string Name => Dto.Name;

    public bool IsPortrait => Dto.Orientation == ScreenOrientation.Portrait;

    /// <summary>
    /// Null or empty parts are dropped before joining, so a screen with no player kind shows just
    /// orientation and theme.
    /// </summary>
    public string KindText => string.Join(" · ", new[]
    {
        MenuBoardRules.OrientationText(Dto.Orientation, Dto.Rotation),
        MenuBoardThemes.Name(Dto.Theme),
        Dto.PlayerKind
    }.Where(s => !string.IsNullOrEmpty(s)));

    public string StatusText { get; } = statusText;

    public int Tone { get; } = tone;

    [ObservableProperty]
    private bool isSelected;
}

public sealed partial class CategoryToggle(Guid id, string name, bool isOn) : ObservableObject
{
    public Guid Id { get; } = id;

    public string Name { get; } = name;

    [ObservableProperty]
    private bool isOn = isOn;
}

public sealed partial class BoardSceneRow : ObservableObject
{
    public BoardSceneRow(
        MenuBoardScene s,
        IReadOnlyList<BoardOption> categories,
        IReadOnlyList<BoardOption> products,
        IReadOnlyList<BoardMediaOption> media)
    {
        // An empty Id is replaced with a fresh Guid, and ToDto writes that Id back, so a new scene
        // keeps one identity across saves.
        Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id;
        Kind = s.Kind;
        // Same 5–60 range that Longer and Shorter keep: a stored 3 loads as 5 and 90 loads as 60.
        durationSeconds = Math.Clamp(s.DurationSeconds, 5, 60);
        isGrid = s.Template == BoardTemplate.Grid;
        skipWrongOrientation = s.Fit == MediaFit.Skip;
        title = s.Title;
        showImages = s.ShowImages;
        // Each category option must carry an Id, because reading Value on a null Guid? throws.
        Categories = categories.Select(c => new CategoryToggle(c.Id!.Value, c.Name, s.CategoryIds.Contains(c.Id!.Value)))
            .ToList();
        foreach (var toggle in Categories)
        {
            // Summary is computed from the toggles, so every toggle change must raise it for bound
            // text to refresh.
            toggle.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Summary));
        }

        Products = products;
        // Video scenes list only video media, and every other kind lists only non-video media.
        Media = media.Where(m => (m.Dto.Kind == MediaKind.Video) == (s.Kind == SceneKind.Video)).ToList();
        product = products.FirstOrDefault(p => p.Id == s.ProductId);
        // Stays null when the stored media is missing from the filtered list, including media of
        // the wrong kind, so ToDto then reports that a file must be picked.
        selectedMedia = Media.FirstOrDefault(m => m.Dto.Id == s.MediaId);
    }

    public Guid Id { get; }

    public SceneKind Kind { get; }

    public IReadOnlyList<CategoryToggle> Categories { get; }

    public IReadOnlyList<BoardOption> Products { get; }

    public IReadOnlyList<BoardMediaOption> Media { get; }

    public bool IsMenu => Kind == SceneKind.Menu;

    public bool IsFeatured => Kind == SceneKind.Featured;

    public bool IsMedia => Kind is SceneKind.Image or SceneKind.Video;

    public bool IsVideo => Kind == SceneKind.Video;

    public bool HasProductPicker => Kind is SceneKind.Featured or SceneKind.Menu;

    public string KindText => Kind switch
    {
        SceneKind.Menu => "Menü panosu",
        SceneKind.Featured => "Öne çıkan ürün",
        SceneKind.Image => "Görsel",
        _ => "Video"
    };

    public string Glyph => Kind switch
    {
        SceneKind.Menu => "\uE8FD",
        SceneKind.Featured => "\uE734",
        SceneKind.Image => "\uEB9F",
        _ => "\uE714"
    };

    /// <summary>
    /// Video scenes show the selected file's own length and fall back to DurationSeconds while
    /// nothing is selected.
    /// </summary>
    public string DurationText => IsVideo
        ? $"{SelectedMedia?.Dto.DurationSeconds ?? DurationSeconds} sn (video)"
        : $"{DurationSeconds} sn";

    /// <summary>
    /// Menu scenes name at most four enabled categories plus a count: six enabled gives four names
    /// and " +2". None enabled means all categories.
    /// </summary>
    public string Summary => Kind switch
    {
        SceneKind.Menu =>
            (IsGrid ? "Izgara" : "Liste") + " · " +
            (Categories.Where(c => c.IsOn).Select(c => c.Name).ToList() is { Count: > 0 } on
                ? string.Join(", ", on.Take(4)) + (on.Count > 4 ? $" +{on.Count - 4}" : "")
                : "tüm kategoriler"),
        SceneKind.Featured => Product?.Name ?? "Ürün seçin",
        _ => SelectedMedia?.Dto.Name ?? "Dosya seçin"
    };

    /// <summary>
    /// Same rule as DurationText: a selected video's length overrides DurationSeconds.
    /// </summary>
    public int EffectiveSeconds => IsVideo ? SelectedMedia?.Dto.DurationSeconds ?? DurationSeconds : DurationSeconds;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DurationText))]
    private int durationSeconds;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Summary))]
    private bool isGrid;

    [ObservableProperty]
    private bool skipWrongOrientation;

    [ObservableProperty]
    private string? title;

    [ObservableProperty]
    private bool showImages;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Summary))]
    private BoardOption? product;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Summary), nameof(DurationText))]
    private BoardMediaOption? selectedMedia;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Longer() => DurationSeconds = Math.Min(60, DurationSeconds + 5);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Shorter() => DurationSeconds = Math.Max(5, DurationSeconds - 5);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void UseList() => IsGrid = false;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void UseGrid() => IsGrid = true;

    /// <summary>
    /// Returns either a scene or a user-facing error, never both. Both checks run before any scene
    /// is built.
    /// </summary>
    public (MenuBoardScene? Scene, string? Error) ToDto()
    {
        if (Kind == SceneKind.Featured && Product?.Id is null)
        {
            return (null, "Öne çıkan ürün sahnesinde ürün seçin.");
        }

        if (IsMedia && SelectedMedia is null)
        {
            return (null, Kind == SceneKind.Video ? "Video sahnesinde video seçin." : "Görsel sahnesinde görsel seçin.");
        }

        var scene = new MenuBoardScene
        {
            Id = Id,
            Kind = Kind,
            DurationSeconds = DurationSeconds,
            Template = IsGrid ? BoardTemplate.Grid : BoardTemplate.List,
            CategoryIds = IsMenu ? Categories.Where(c => c.IsOn).Select(c => c.Id).ToList() : [],
            ProductId = HasProductPicker ? Product?.Id : null,
            MediaId = IsMedia ? SelectedMedia?.Dto.Id : null,
            Fit = SkipWrongOrientation ? MediaFit.Skip : MediaFit.Fill,
            Title = string.IsNullOrWhiteSpace(Title) ? null : Title.Trim(),
            ShowImages = ShowImages
        };

        return (scene, null);
    }
}
