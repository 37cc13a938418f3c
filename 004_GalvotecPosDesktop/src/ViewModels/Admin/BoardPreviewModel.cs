using System.Collections.Generic;
using System.Windows.Media;
using Galvotec.Pos.Contracts.MenuBoard;
using static Galvotec.Pos.Desktop.Domain.MenuBoardRules;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Tahta Önizleme'nin saf görünüm durumu: tam bir anlık görüntü.
/// </summary>
public sealed record BoardPreviewModel(
    ScreenOrientation Orientation, int Rotation, SoldOutDisplay SoldOut, BoardTheme Theme,
    string BusinessName, string Title, string? WindowText, string Ticker,
    SceneKind? Kind, bool IsGrid, IReadOnlyList<IReadOnlyList<BoardCategory>> Columns,
    IReadOnlyList<BoardItem> GridItems, BoardItem Hero,
    string? MediaName, bool MediaContain, string Notice,
    ImageSource? MediaImage = null);
