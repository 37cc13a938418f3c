/*
 * Turns a menu board screen DTO and a fixed reference time into display strings for one device
 * list row; the status and long-offline checks both measure against that same Now.
 */
using System.Globalization;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Cihaz ekran ortamının (TV/tablet/mobil) liste satırı.</summary>
public sealed record MenuBoardDeviceRow(MenuBoardScreenDto Dto, DateTimeOffset Now)
{
    public string Name => Dto.Name;
    /// <summary>
    /// Appends the player kind after a separator only when it is non-empty.
    /// </summary>
    public string KindText =>
        "Menü ekranı · " + MenuBoardRules.OrientationText(Dto.Orientation, Dto.Rotation)
        + (Dto.PlayerKind is { Length: > 0 } k ? " · " + k : "");
    public string StatusText => MenuBoardRules.StatusText(Dto, Now);
    public bool LongOffline => MenuBoardRules.IsLongOffline(Dto, Now);
    public string LastSeenText => Dto.LastSeenAt is { } t
        ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
        : "henüz bağlanmadı";
}
