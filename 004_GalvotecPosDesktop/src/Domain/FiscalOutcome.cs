namespace Galvotec.Pos.Desktop.Domain;

// FiscalOutcomeKind is declared once, with its numbers, in FiscalOutcomeKind.cs.

/// <param name="Kind">Durum.</param>
/// <param name="Message">Kasiyere gösterilecek metin.</param>
public sealed record FiscalOutcome(FiscalOutcomeKind Kind, string Message)
{
    /// <summary>Başarı hali.</summary>
    public static FiscalOutcome Ok { get; } = new(FiscalOutcomeKind.None, string.Empty);
}

/// <summary>Cihaz hata kodları → kasiyere gösterilecek durum + mesaj. Bilinmeyen kod genel hata olur;
/// cihazın kendi metni varsa bazı durumlarda mesaja eklenir.</summary>
public static class FiscalErrorMapper
{
    /// <summary>Kod, ödeme cihazının bildirdiği hata kodlarından biri mi.</summary>
    public static bool IsFiscalCode(string? code) => code is "FC201" or "FC202" or "FC203" or "FC204" or "FC205" or "FC206" or "PRM185";
    /// <param name="code">Cihaz hata kodu.</param>
    /// <param name="serverMessage">Cihazın kendi metni — bazı durumlarda mesaja eklenir.</param>
    public static FiscalOutcome Map(string? code, string? serverMessage = null)
    {
        // A null or empty code counts as success, even if serverMessage holds text.
        if (string.IsNullOrEmpty(code)) return FiscalOutcome.Ok;
        // Whitespace-only device text is treated as missing, so no empty "device says" suffix is
        // shown.
        var detail = string.IsNullOrWhiteSpace(serverMessage) ? null : serverMessage.Trim();
        // FC205 and FC206 pass IsFiscalCode but have no case here, so they map to the generic
        // Failed outcome.
        return code switch
        {
            "FC201" => new(FiscalOutcomeKind.CardDeclined, WithDetail(Resources.Strings.Fiscal_CardDeclined, detail)),
            "FC203" => new(FiscalOutcomeKind.Busy, Resources.Strings.Fiscal_Busy),
            "FC204" => new(FiscalOutcomeKind.RecoveryRequired, WithDetail(Resources.Strings.Fiscal_RecoveryRequired, detail)),
            "FC202" => new(FiscalOutcomeKind.NotConfigured, Resources.Strings.Fiscal_NotConfigured),
            "PRM185" => PavoTexts.IsPendingSale(detail)
                ? new(FiscalOutcomeKind.OpenReceiptOnDevice, Resources.Strings.Fiscal_PendingSale + detail)
                : new(FiscalOutcomeKind.OpenReceiptOnDevice, WithDetail(Resources.Strings.Fiscal_OpenReceipt, detail)),
            _ => new(FiscalOutcomeKind.Failed, WithDetail(Resources.Strings.Fiscal_Failed, detail)),
        };
    }

    /// <summary>
    /// The device text is appended after a label only when some text is present.
    /// </summary>
    private static string WithDetail(string description, string? d) => d is null ? description : $"{description} {Resources.Strings.Fiscal_DeviceSays}: {d}";
}
