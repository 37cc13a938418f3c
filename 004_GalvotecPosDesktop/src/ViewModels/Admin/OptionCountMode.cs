namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Seçenek grubunda kaç seçim yapılabileceği: tek (en çok 1), sınırsız (0) ya da en çok N.</summary>
public enum OptionCountMode
{
    Single,
    Multi,
    UpTo
}
