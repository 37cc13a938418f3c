using System.Collections.Generic;

namespace Galvotec.Pos.Printing.Routing;

/// <summary>Bir istasyon için bulunan yazıcı + o istasyondaki satır(lar).</summary>
public sealed record RoutedGroup<T>(string Station, string? PrinterName, IReadOnlyList<T> Items);
