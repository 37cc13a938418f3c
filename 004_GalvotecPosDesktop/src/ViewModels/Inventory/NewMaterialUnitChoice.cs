using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Yeni malzeme için seçilebilir birim — birimi saha etiketiyle eşler.</summary>
public sealed record NewMaterialUnitChoice(StockUnit Unit, string Label);
