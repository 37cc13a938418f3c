using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed record NotificationAction(string Text, ICommand Command, object? Parameter = null);

public sealed class NotificationItem
{
    public NotificationItem(string kind, string title, string? detail, string glyph,
        NotificationSeverity? severity = null, IReadOnlyList<NotificationAction>? actions = null,
        ICommand? dismiss = null, object? dismissParameter = null, int count = 1,
        bool fromSummary = false, bool hideable = false)
    {
        Kind = kind;
        FromSummary = fromSummary;
        Hideable = hideable;
        // Count is at least 1, so zero or negative input still shows one occurrence.
        Count = Math.Max(1, count);
        Title = title;
        // Blank detail becomes null, so whitespace and missing detail give the same seen key.
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail;
        Glyph = glyph;
        // Without an explicit severity the kind decides it.
        Severity = severity ?? NotificationKindMap.SeverityOf(kind);
        Actions = actions ?? [];
        DismissCommand = dismiss;
        DismissParameter = dismissParameter;
        // Sayaç bu anahtara katılmaz: aynı uyarı tekrar ettiğinde "daha önce görüldü" durumu bozulmaz.
        SeenKey = kind + ":" + StableHash(title + "\n" + Detail);
    }

    public string Kind { get; }
    /// <summary>Bu bayrak sunucudan gelen özet öğelerinin, merkezin anlık durumundan ayrılmasını sağlar.</summary>
    public bool FromSummary { get; }
    /// <summary>Yalnız birlikte gönderilen özet öğeleri tek tek silinebilir; eski tam anlık durum bunu false bırakır.</summary>
    public bool Hideable { get; }
    /// <summary>Aynı tür uyarı art arda geldiğinde listeyi değil üst anlık durumdaki sayacı artırabilmek için.</summary>
    public int Count { get; }
    public string Title { get; }
    public string? Detail { get; }
    public bool HasDetail => Detail is not null;
    public string Glyph { get; }
    public NotificationSeverity Severity { get; }
    public IReadOnlyList<NotificationAction> Actions { get; }
    public ICommand? DismissCommand { get; }
    public object? DismissParameter { get; }

    public bool IsInfo => Severity == NotificationSeverity.Info;

    /// <summary>Kabarcığın (balon) tonu; yalnız renk (<see cref="Severity"/>) verilerek XAML tonları MessageBox sabitleriyle eşleştirilir.</summary>
    public string Tone => Severity switch
    {
        NotificationSeverity.Warning => "Warning",
        NotificationSeverity.Critical => "Error",
        _ => "Info",
    };

    /// <summary>
    /// Info items can always be marked seen; warnings and critical items need a dismiss command or
    /// the hideable flag.
    /// </summary>
    public bool CanDismiss => IsInfo || DismissCommand is not null || Hideable;

    public string DismissText => IsInfo ? "Görüldü" : "Gizle";

    public string SeenKey { get; }

    /// <summary>Sayacı artırılmış aynı anlamlı öğe; anahtarlar aynı kaldığı için tercih ve eylem durumu korunur.</summary>
    public NotificationItem WithCount(int count) =>
        new(Kind, Title, Detail, Glyph, Severity, Actions, DismissCommand, DismissParameter, count, FromSummary, Hideable);

    /// <summary>Tüketici reaktif yoklamasının aynı öğeyi art arda eklemesini önlemek için anlamlı durumun parmak izi.</summary>
    internal string Identity => SeenKey + "|" + (int)Severity + "|" + Count + "|"
        + string.Join("|", Actions.Select(a => a.Text)) + "|" + CanDismiss;

    /// <summary>
    /// First 16 hex characters of SHA-256, i.e. 64 bits, are stable across runs, unlike
    /// string.GetHashCode, so saved keys still match after restart.
    /// </summary>
    private static string StableHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
}
