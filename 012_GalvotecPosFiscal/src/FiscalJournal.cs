using System.Text.Json;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Günlüğe yazılan tek mali işlem kaydı.</summary>
public sealed record FiscalJournalEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public string? DeviceId { get; init; }
    public required string Operation { get; init; }
    public JsonElement? Input { get; init; }
    public bool Success { get; init; }
    public FiscalErrorCode ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public int? ReceiptNo { get; init; }
    public int? ZNo { get; init; }
    public decimal? Total { get; init; }
}

/// <summary>
/// Mali işlem günlüğü: her kayıt dosyaya bir JSON satırı olarak eklenir; dosya en fazla
/// <c>maxEntries</c> satır tutar, fazlası en eskiden atılır. Yol verilmezse hiçbir şey yazılmaz.
/// Günlük yazılamazsa satış akışı durmaz.
/// </summary>
public sealed class FiscalJournal
{
    private static readonly JsonSerializerOptions Json = new();
    private readonly string? _path;
    private readonly int _maxEntries;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Queue<string>? _lines;

    public FiscalJournal(string? path, int maxEntries = 1000)
    {
        _path = string.IsNullOrWhiteSpace(path) ? null : path;
        _maxEntries = Math.Max(1, maxEntries);
    }

    /// <summary>Girdi nesnesini günlüğe konacak JSON'a çevirir; null girdi null kalır.</summary>
    public static JsonElement? ToElement(object? input)
        => input is null ? null : JsonSerializer.SerializeToElement(input, input.GetType(), Json);

    public async Task WriteAsync(FiscalJournalEntry entry)
    {
        if (_path is null) return;
        var line = JsonSerializer.Serialize(entry, Json);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            _lines ??= new Queue<string>(File.Exists(_path) ? File.ReadLines(_path) : []);
            _lines.Enqueue(line);
            if (_lines.Count <= _maxEntries)
            {
                await File.AppendAllTextAsync(_path, line + Environment.NewLine).ConfigureAwait(false);
                return;
            }
            while (_lines.Count > _maxEntries) _lines.Dequeue();
            await File.WriteAllLinesAsync(_path, _lines).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Günlük en iyi çabayla tutulur; yazılamaması mali işlemi bozmaz.
        }
        finally { _gate.Release(); }
    }
}
