namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Yetki isteminin sonucu. <paramref name="Value"/> yalnızca <paramref name="Completed"/>
/// true iken anlamlıdır; bu ayrım "operasyonu denemedik" ile "denedik ve sonucu null çıktı"yı
/// ayırt etmek için vardır.
/// </summary>
public readonly record struct ApprovalResult<T>(bool Completed, T? Value)
{
    /// <summary>Kullanıcı PIN penceresini kapattı.</summary>
    public static ApprovalResult<T> Cancelled { get; } = new(Completed: false, Value: default);
}
