namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Rapor pencereleri için seçim kaydı: ekranda görünen ad ve gizli değer.
/// </summary>
public sealed record ReportOption<T>(string Name, T Value)
{
    /// <summary>
    /// Returns only the name, so list controls that show items with ToString display the name and
    /// not the value.
    /// </summary>
    public override string ToString() => Name;
}
