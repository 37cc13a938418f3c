namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Hesabı bölme biçimi.</summary>
public enum SplitKind
{
    None,
    Equal,
    ByGuests,
    ByItems
}
