using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

// Yönetici raporu — sunum katmanı için türetilmiş modeller. Bunlar ham DTO
// değil; sekme view model'leri tarafından DTO'lardan üretilir. Hiçbir EF
// entity'si bir View'e sızmaz — XAML yalnız bu modelleri tanır.

public sealed record ExecRankRow(int Rank, string Name, string Value, string? Detail = null);

/// <summary>
/// Presentation form of one menu-engineering group; Items holds the product names the view lists
/// under that group's title.
/// </summary>
public sealed record ExecQuadrant(
    MenuClass Class,
    string Title,
    string Description,
    IReadOnlyList<string> Items,
    ExecTone Tone);
