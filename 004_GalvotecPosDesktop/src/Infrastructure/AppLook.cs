namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>The till's look (screen design family).</summary>
public enum AppLook
{
    Klasik,
    Sade,
    Yeni
}
