/*
 * Wraps one media DTO and how many lists use it, and derives the text shown for a library row.
 * Only the thumbnail can change after construction; setting it also raises change notification for
 * HasThumbnail.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.MenuBoard;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ortam kütüphanesi satırı: tür, boyut, yatay/dikey ipucu ve kullanım bilgisi.</summary>
public sealed partial class BoardMediaRow : ObservableObject
{
    public BoardMediaRow(MenuBoardMediaDto dto, int usedIn)
    {
        Dto = dto;
        UsedIn = usedIn;
    }

    public MenuBoardMediaDto Dto { get; }
    /// <summary>Bu medyayı kullanan tahta liste satırı sayısı.</summary>
    public int UsedIn { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private ImageSource? _thumbnail;

    public bool HasThumbnail => Thumbnail != null;
    public string? ThumbnailFile => MenuBoardThumbnails.FileOf(Dto);

    public string Name => Dto.Name;
    public bool IsVideo => Dto.Kind == MediaKind.Video;
    public string Glyph => IsVideo ? "\uE714" : "\uEB9F";
    /// <summary>
    /// The parts are joined with " · ", and a null part is dropped, for example the dimensions when
    /// Width is 0. For an image of 1920×1080 with SizeBytes 500 and UsedIn 0, the text is "Görsel ·
    /// 1920×1080 (yatay) · 1 KB · kullanılmıyor", because Math.Max raises the 0 KB to 1.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        IsVideo ? $"Video {Dto.DurationSeconds ?? 0} sn" : "Görsel",
        Dto.Width > 0 ? $"{Dto.Width}×{Dto.Height} ({(Dto.IsPortrait ? "dikey" : "yatay")})" : null,
        Dto.SizeBytes < 1024 * 1024 ? $"{Math.Max(1, Dto.SizeBytes / 1024)} KB"
                                    : $"{Dto.SizeBytes / 1024.0 / 1024.0:0.0} MB",
        UsedIn > 0 ? $"{UsedIn} listede" : "kullanılmıyor",
    }.Where(s => s != null));
}
