namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Salon şablonundaki bir kat: adı, masa sayısı, isim öneki ve masa kapasitesi.
/// </summary>
public sealed record FloorTemplateArea(string Name, int TableCount, string Prefix, int Capacity);
