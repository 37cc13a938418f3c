namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Yapıştırılan metnin bir ürün satırı: kaynak satır numarası, ad, fiyat, kategori; okunamayan
/// satırda Error dolu ve fiyat boştur.
/// </summary>
public sealed record PastedProduct(int Line, string Name, decimal? Price, string? Category, string? Error);
