/*
 * Loads, checks and saves the QR menu's guest request settings: waiter call, bill request,
 * ordering, order approval and the open-hours window. LoadRequestSettingsAsync fetches the
 * settings and hands them to ApplyRequests, which copies them into the bindable properties and
 * builds the relay status text. The save command first runs HoursValid, then sends trimmed hours
 * (blank becomes null) and re-applies whatever the server returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class QrMenuAdminSection
{
    /// <summary>Ayarlardan gelen değerleri ekrana indirir (açılış ve kayıt sonrası).</summary>
    internal void ApplyRequests(QrRequestSettingsDto settings)
    {
        RequestWaiter = settings.WaiterCall;
        RequestBill = settings.Bill;
        RequestOrdering = settings.Ordering;
        OrderApprovalRequired = settings.OrderApprovalRequired;
        RequestFrom = settings.OpenFrom;
        RequestTo = settings.OpenTo;
        // The relay line is rebuilt from the server's relay state on every apply, so it reflects
        // the latest poll time and error.
        RelayText = QrRequestTexts.Relay(settings.RelayActive, settings.LastPollAt, settings.LastError);
    }

    private async Task LoadRequestSettingsAsync(CancellationToken ct)
    {
        // Only ApiException is caught here, and it clears the relay text; any other exception goes
        // up to the caller.
        try { ApplyRequests(await Ctx.Api.GetQrRequestSettingsAsync(ct)); }
        // API hatasında aktarım metni boş kalır.
        catch (ApiException) { RelayText = null; }
    }

    /// <summary>Saatler SS:dd biçiminde olmalı ya da ikisi birden boş bırakılmalı.</summary>
    internal static bool HoursValid(string? from, string? to)
    {
        // A blank value counts as valid; a filled value must trim to exactly five characters and
        // parse as 24-hour HH:mm, e.g. "09:00" or "23:30".
        static bool Ok(string? v) => string.IsNullOrWhiteSpace(v)
            || (v.Trim().Length == 5 && TimeOnly.TryParseExact(v.Trim(), "HH:mm", out _));
        // The final comparison requires both fields blank or both filled, so "09:00" with an empty
        // end time is rejected.
        return Ok(from) && Ok(to) && string.IsNullOrWhiteSpace(from) == string.IsNullOrWhiteSpace(to);
    }

    [RelayCommand]
    private async Task SaveRequestSettingsAsync()
    {
        if (!HoursValid(RequestFrom, RequestTo))
        {
            RequestsMessage = "Saatleri SS:dd biçiminde girin (ör. 09:00 ve 23:30) ya da ikisini de boş bırakın.";
            RequestsWarning = true;
            return;
        }
        QrRequestSettingsDto? saved = null;
        // Nothing is applied or reported when Run returns false or the server returns no settings,
        // so the previous message stays on screen.
        if (!await Run(async ct => saved = await Ctx.Api.SaveQrRequestSettingsAsync(new QrRequestSettingsRequest
            {
                WaiterCall = RequestWaiter,
                Bill = RequestBill,
                Ordering = RequestOrdering,
                OrderApprovalRequired = OrderApprovalRequired,
                OpenFrom = string.IsNullOrWhiteSpace(RequestFrom) ? null : RequestFrom.Trim(),
                OpenTo = string.IsNullOrWhiteSpace(RequestTo) ? null : RequestTo.Trim(),
            }, ct)) || saved is null) return;
        // The server's copy is re-applied so the fields show the stored values, including trimmed
        // or cleared hours.
        ApplyRequests(saved);
        RequestsMessage = "Kaydedildi. QR menüye birkaç saniye içinde yansır.";
        RequestsWarning = false;
    }
}
