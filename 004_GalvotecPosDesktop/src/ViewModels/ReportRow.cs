namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Tek bir rapor satırı — ad, değer ve isteğe bağlı ayrıntı.</summary>
public sealed record ReportRow(string Name, string Value, string? Detail = null);
