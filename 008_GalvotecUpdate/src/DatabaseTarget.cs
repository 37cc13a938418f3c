namespace Galvotec.Update;

/// <summary>Kurulacak/değiştirilecek veritabanı — yalnız kurulum kaydından gelir.</summary>
public sealed record DatabaseTarget(string Instance, string Database);
