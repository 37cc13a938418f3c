using System.Collections.Generic;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Geri alma adımı: değişiklikten önceki bekleyen satırlar ve seçili satırın sırası (-1 = yok).</summary>
internal sealed record UndoEntry(string Description, IReadOnlyList<PendingSnapshot> Lines, int SelectedIndex);

/// <summary>Bekleyen tek satırın geri yüklenebilir kopyası.</summary>
internal sealed record PendingSnapshot(AddLineRequest Request, ProductDto Product, PortionDto? Portion, IReadOnlyList<ModifierDto> Modifiers);
