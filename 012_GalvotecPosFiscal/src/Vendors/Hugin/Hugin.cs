/*
 * Keeps a per-device JSON record of an in-progress Hugin fiscal document and of recently completed
 * and unresolved sales, and parses the register's pipe-delimited replies into an error code, a
 * status and trimmed parameters. Callers get a HuginPendingState from Load, change it through its
 * properties and Add methods, and pass it back to Save, which rewrites the file or deletes it once
 * the state is empty. Response error codes map to FiscalErrorCode values and to short Turkish
 * descriptions for FiscalException messages.
 */
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Hugin;

internal sealed class HuginPendingStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly string? _path;

    /// <summary>
    /// With a blank directory _path stays null, so Load always returns a fresh state and Save does
    /// nothing. The device id is sanitized for the file name; for example "HUG 01/A" becomes
    /// "HUG_01_A", giving hugin-pending-HUG_01_A.json.
    /// </summary>
    public HuginPendingStore(string? directory, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        var safe = string.Concat(deviceId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        _path = Path.Combine(directory, $"hugin-pending-{safe}.json");
    }

    public HuginPendingState Load()
    {
        // A missing file means no saved state, not an error.
        if (_path == null || !File.Exists(_path)) return new HuginPendingState();
        try
        {
            // A file holding the JSON literal null also falls back to an empty state through the
            // null-coalescing branch.
            return JsonSerializer.Deserialize<HuginPendingState>(File.ReadAllText(_path), Json) ?? new HuginPendingState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file is treated as if nothing were pending, so a damaged
            // file cannot block loading.
            return new HuginPendingState();
        }
    }

    public void Save(HuginPendingState state)
    {
        if (_path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // An empty state deletes the file rather than writing an empty document, so the next
            // Load takes the file-missing path.
            if (state.IsEmpty)
            {
                if (File.Exists(_path)) File.Delete(_path);
                return;
            }
            // The JSON is written to a temporary file and then moved over the target, so the
            // target is replaced in one step instead of being rewritten in place.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort: lose latest pending state rather than crash sale flow
        }
    }
}

/// <summary>
/// Holds at most one pending document plus two lists, each capped at 20 entries.
/// </summary>
internal sealed class HuginPendingState
{
    public HuginPendingDoc? Pending { get; set; }
    public List<HuginResolvedSale> Completed { get; set; } = new();
    public List<string> Unresolved { get; set; } = new();
    public bool IsEmpty => Pending == null && Completed.Count == 0 && Unresolved.Count == 0;
    /// <summary>
    /// An entry with the same SaleKey is removed first, so a re-added sale moves to the end. When a
    /// 21st sale arrives, the oldest entry at index 0 is dropped.
    /// </summary>
    public void AddCompleted(HuginResolvedSale sale)
    {
        Completed.RemoveAll(c => c.SaleKey == sale.SaleKey);
        Completed.Add(sale);
        if (Completed.Count > 20) Completed.RemoveAt(0);
    }
    /// <summary>
    /// A duplicate key is ignored and keeps its position. Otherwise the new key is appended, and
    /// the oldest is evicted once the count exceeds 20.
    /// </summary>
    public void AddUnresolved(string key)
    {
        if (Unresolved.Contains(key)) return;
        Unresolved.Add(key);
        if (Unresolved.Count > 20) Unresolved.RemoveAt(0);
    }
}

internal sealed class HuginPendingDoc
{
    public string? DocumentId { get; set; }
    public string? SaleKey { get; set; }
    public bool StartUncertain { get; set; }
    public bool PaymentUncertain { get; set; }
    public bool FinalizeSent { get; set; }
    public List<HuginCardRecord> Cards { get; set; } = new();
}

internal sealed record HuginCardRecord(decimal Amount, string? AuthCode, string? ResponseCode);

internal sealed record HuginResolvedSale(string SaleKey, string DocumentId, decimal? Amount, List<HuginCardRecord> Cards);
public sealed record HuginResponse(
    int ErrorCode,
    int StatusCode,
    IReadOnlyList<string> Parameters)
{
    /// <summary>Hugin yanıt durum kodları.</summary>
    public static class Status
    {
        public const int Idle = 1;
        public const int Selling = 2;
        public const int Subtotal = 3;
        public const int Payment = 4;
        public const int OpenSale = 5;
        public const int InfoReceipt = 6;
        public const int Login = 10;
        public const int PowerRecovery = 12;
        public const int Invoice = 13;
        public const int ConfirmRequired = 14;
        /// <summary>
        /// A receipt counts as open for Selling, Subtotal, Payment, OpenSale, PowerRecovery and
        /// Invoice. Idle, InfoReceipt, Login and ConfirmRequired do not count.
        /// </summary>
        public static bool IsReceiptOpen(int s) => s is Selling or Subtotal or Payment or OpenSale or PowerRecovery or Invoice;
    }

    /// <summary>
    /// Success depends only on the error field; the status code is ignored.
    /// </summary>
    public bool Success => ErrorCode == 0;

    /// <summary>"&lt;hata&gt;|&lt;durum&gt;|p1|p2|..." yanıtını ayrıştırır.</summary>
    public static HuginResponse Parse(string raw)
    {
        // An empty reply is reported as a lost connection rather than as a parse failure.
        if (string.IsNullOrWhiteSpace(raw))
            throw new FiscalException(FiscalErrorCode.ConnectionLost, "Hugin ÖKC yanıt vermedi (boş dönüş).");
        var parts = raw.Split('|');
        // For example, "0|2|A |B" yields error 0, status 2 and parameters ["A","B"]. A non-numeric
        // first field raises DeviceError.
        if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var error))
            throw new FiscalException(FiscalErrorCode.DeviceError, $"Hugin yanıtı çözümlenemedi: '{raw}'.");

        // A missing or non-numeric status field leaves 0, which matches none of the Status
        // constants.
        var status = 0;
        if (parts.Length > 1 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
            status = s;

        return new HuginResponse(error, status, parts.Skip(2).Select(p => p.Trim()).ToArray());
    }

    /// <summary>Parametre metni; NULL / boş → null.</summary>
    public string? Param(int index)
    {
        // An index past the end, an empty field and the text NULL in any letter case all return
        // null.
        if (index >= Parameters.Count || string.IsNullOrEmpty(Parameters[index]) ||
            Parameters[index].Equals("NULL", StringComparison.OrdinalIgnoreCase))
            return null;
        return Parameters[index];
    }

    /// <summary>
    /// A null or non-numeric parameter fails TryParse and so returns null.
    /// </summary>
    public int? IntParam(int index)
        => int.TryParse(Param(index), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public decimal? DecimalParam(int index)
    {
        var raw = Param(index);
        if (raw == null) return null;
        // ÖKC bazen "0,8200" gönderir; geçersiz kültürde de anlaşılsın.
        if (raw.Contains(',') && !raw.Contains('.')) raw = raw.Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>Başarılıysa kendisini döndürür, değilse <see cref="FiscalException"/> fırlatır.</summary>
    public HuginResponse EnsureSuccess(string operation) =>
        Success ? this : throw new FiscalException(MapError(ErrorCode), $"Hugin {operation}: {Describe(ErrorCode)} (hata {ErrorCode}, durum {StatusCode}).");

    /// <summary>Hata kodu → <see cref="FiscalErrorCode"/>.</summary>
    public static FiscalErrorCode MapError(int code) => code switch
    {
        0 => FiscalErrorCode.None,
        3 => FiscalErrorCode.InvalidState,
        8 => FiscalErrorCode.PaperOut,
        9 => FiscalErrorCode.NotConnected,
        17 or 36 or 95 or 96 or 134 => FiscalErrorCode.ZReportRequired,
        51 or 52 or 53 or 56 or 57 or 58 or 111 or 115 or 119 or 120 => FiscalErrorCode.ValidationError,
        71 or 72 or 112 or 113 => FiscalErrorCode.VatRateNotMapped,
        74 or 75 => FiscalErrorCode.NotConfigured,
        91 or 146 => FiscalErrorCode.CashierNotLoggedIn,
        131 => FiscalErrorCode.CoverOpen,
        172 or 174 or 175 => FiscalErrorCode.CardDeclined,
        _ => FiscalErrorCode.DeviceError
    };

    /// <summary>Hata kodu → Türkçe kısa açıklama.</summary>
    public static string Describe(int code) => code switch
    {
        1 => "kayıp ya da eksik veri",
        2 => "veri bozuldu (CRC)",
        3 => "ÖKC durumu uygun değil",
        4 => "geçersiz komut",
        5 => "geçersiz parametre",
        6 => "işlem başarısız",
        7 => "devam onayı bekleniyor (ClearError)",
        8 => "kağıt yok",
        9 => "eşleşme hatası",
        17 => "günlük Z limiti",
        36 => "Z raporu gerekli (EKÜ)",
        38 => "EKÜ dolu",
        51 => "fiş limiti aşıldı (fatura gerekli)",
        52 => "fişteki kalem sayısı aşıldı (en fazla 128)",
        53 => "geçersiz satış (tutar 0)",
        56 => "geçersiz indirim/artırım",
        57 => "geçersiz ödeme",
        58 => "ödeme kalemi limiti (en fazla 10)",
        71 => "KDV oranı tanımlı değil",
        72 => "kısım tanımlı değil",
        74 => "kredi tipi tanımlı değil",
        91 => "kasiyer yetkisi yetersiz",
        95 => "günlük fiş limiti (Z gerekli)",
        96 => "günlük toplam limiti (Z gerekli)",
        113 => "geçersiz kısım",
        131 => "kapak açıldı (servis)",
        134 => "24 saat Z raporu gerekli",
        170 => "bağlı EFT-POS yok",
        172 => "geçersiz kart",
        174 => "banka provizyon vermedi",
        175 => "desteklenmeyen taksit",
        _ => "ÖKC hatası"
    };
}
/// <summary>
/// Carries both serial fields (PortName, BaudRate) and network fields (Host, Port) next to Kind.
/// </summary>
public sealed record HuginConnectRequest(
    FiscalConnectionKind Kind,
    string? PortName,
    int BaudRate,
    string? Host,
    int? Port,
    // ÖKC seri numarası.
    string? FiscalRegisterNo,
    // Eşleme önbelleği yolu.
    string? PairingStorePath);
