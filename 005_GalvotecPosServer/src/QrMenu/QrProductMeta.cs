using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR Menu specifičan product meta - alergeni, nutritivne info, dodatni opis.
/// </summary>
public sealed record QrProductMeta
{
    /// <summary>
    /// Starting with empty lists keeps Allergens and DietTags non-null for SequenceEqual, unless an
    /// initializer sets them to null.
    /// </summary>
    public QrProductMeta()
    {
        Allergens = new List<string>();
        DietTags = new List<string>();
    }

    /// <summary>Engleski naziv.</summary>
    public string? NameEn { get; init; }

    /// <summary>Engleski opis.</summary>
    public string? DescriptionEn { get; init; }

    /// <summary>Lista sastojaka (SR), comma separated.</summary>
    public string? Ingredients { get; init; }

    /// <summary>Lista sastojaka (EN).</summary>
    public string? IngredientsEn { get; init; }

    /// <summary>Alergeni - array (npr ["Gluten","Mleko","Lešnik"]).</summary>
    public List<string> Allergens { get; init; }

    /// <summary>Tagovi - <c>["vegetarijansko","vegan","bez glutena","pikantno","ljuto","novo"]</c>.</summary>
    public List<string> DietTags { get; init; }

    /// <summary>Kalorije per porcija.</summary>
    public int? Calories { get; init; }

    /// <summary>Protein gram.</summary>
    public decimal? Protein { get; init; }

    /// <summary>Ugljikohidrati gram.</summary>
    public decimal? Carbs { get; init; }

    /// <summary>Masti gram.</summary>
    public decimal? Fat { get; init; }

    /// <summary>Gramaža proizvoda.</summary>
    public decimal? ServingGrams { get; init; }

    /// <summary>Da li proizvod nije dostupan u trenutku.</summary>
    public bool SoldOut { get; init; }

    /// <summary>Da li proizvod NE prikazuje se u meni.</summary>
    public bool Hidden { get; init; }

    /// <summary>Manual oznaka "Istaknuto".</summary>
    public bool Featured { get; init; }

    /// <summary>Proizvodna slika.</summary>
    public QrImageRef? Image { get; init; }

    /// <summary>True ako su svi meta podaci prazni (samo defaults).</summary>
    public bool IsEmpty => this == Empty;

    /// <summary>Prazna meta - sve null/default.</summary>
    public static QrProductMeta Empty { get; } = new();

    /// <summary>
    /// Replaces the generated record equality, which IsEmpty depends on through the comparison with
    /// Empty.
    /// </summary>
    public bool Equals(QrProductMeta? other)
    {
        // An instance compared with null is never equal, so IsEmpty stays false only when a field
        // differs from the defaults.
        if (other is null)
            return false;

        // Image is compared by record value, so two refs with identical fields are equal even when
        // they are separate instances.
        if (NameEn != other.NameEn || DescriptionEn != other.DescriptionEn
            || Ingredients != other.Ingredients || IngredientsEn != other.IngredientsEn
            || Calories != other.Calories || Protein != other.Protein || Carbs != other.Carbs
            || Fat != other.Fat || ServingGrams != other.ServingGrams
            || SoldOut != other.SoldOut || Hidden != other.Hidden || Featured != other.Featured
            || Image != other.Image)
            return false;

        // Lists are compared element by element and in order, so the same allergens in a different
        // order count as a change. Record equality alone would only compare list references.
        return Allergens.SequenceEqual(other.Allergens) && DietTags.SequenceEqual(other.DietTags);
    }

    /// <summary>
    /// Hashes only a subset of the fields compared in Equals, which keeps equal values hashing
    /// alike; metas differing only in other fields collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(NameEn, SoldOut, Hidden, Image);
}
