using System;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Kabul et POST body'si. Varsayilan olarak mutfaga gonderilir;
/// SendToKitchen=false ile mutfaga gonderilmeden kabul edilir.
/// </summary>
public sealed record QrRequestAcceptRequest
{
    /// <summary>
    /// If the field is omitted from the body, it stays true and the request goes to the kitchen.
    /// </summary>
    public bool SendToKitchen { get; init; } = true;
}

/// <summary>Red gerekcesi opsiyonel (en fazla 140 karakter).</summary>
public sealed record QrRequestRejectRequest
{
    [StringLength(140)]
    public string? Reason { get; init; }
}

/// <summary>
/// QR istek ayarlarinin guncellenmesi. Acilis/kapanis saatleri "HH:mm" bicimindedir.
/// </summary>
public sealed record QrRequestSettingsRequest
{
    /// <summary>
    /// An omitted flag stays true, so a partial body enables that action.
    /// </summary>
    public bool WaiterCall { get; init; } = true;

    public bool Bill { get; init; } = true;

    public bool Ordering { get; init; } = true;

    /// <summary>
    /// Siparislerin onay beklemesi gerekip gerekmedigi.
    /// </summary>
    public bool OrderApprovalRequired { get; init; } = true;

    /// <summary>
    /// A null value passes this attribute, so the hour may be omitted. The pattern accepts 00:00
    /// through 23:59, never 24:00.
    /// </summary>
    [RegularExpression("^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string? OpenFrom { get; init; }

    /// <summary>
    /// Nothing here requires OpenTo to be later than OpenFrom.
    /// </summary>
    [RegularExpression("^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string? OpenTo { get; init; }
}

/// <summary>QR istek ayarlari ve relay durumu. Acilis saati "HH:mm".</summary>
public sealed record QrRequestSettingsDto
{
    public bool WaiterCall { get; init; } = true;

    public bool Bill { get; init; } = true;

    public bool Ordering { get; init; } = true;

    public bool OrderApprovalRequired { get; init; } = true;

    public string? OpenFrom { get; init; }

    public string? OpenTo { get; init; }

    public bool RelayActive { get; init; }

    public DateTimeOffset? LastPollAt { get; init; }

    public string? LastError { get; init; }
}
