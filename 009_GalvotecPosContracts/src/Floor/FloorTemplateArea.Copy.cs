namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Kat planı şablonunda bir alan anlatımı: alan adı + kaç masa + masa adı
/// öneki + varsayılan kapasite. Masa adı = Prefix + numara ("Masa 1", "B1",
/// "T1").
/// </summary>
public sealed record FloorTemplateArea(
    string Name, int TableCount, string Prefix, int Capacity);
