/*
 * Builds the right-click menu for a table-plan cell and tracks the touch long press described by
 * the constants below. For lists the items for each table status in a fixed order and keeps an
 * item only if it needs no permission or the supplied predicate grants it; Title labels the menu.
 * LongPressGesture has no WPF dependency. Begin records the start point, Move disarms it once the
 * pointer drifts too far, and Tick fires at most once after the time has passed. Release or Cancel
 * then reset it for the next press.
 */
namespace Galvotec.Pos.Desktop.Domain;

using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;

/// <summary>
/// Masa planı hücresindeki sağ tık menüsünün bir satırı.
/// </summary>
public sealed record TableMenuItem(TableMenuAction Action, string Text, Permission? Permission);

public static class TableMenu
{
    /// <summary>
    /// Basılı tutma süresi.
    /// </summary>
    public const int LongPressMilliseconds = 600;

    /// <summary>
    /// Bu yarıçapın dışına çıkıldığı anda süreç iptal edilir (menü açılmaz). Dokunmatikte tam
    /// aynı noktaya basmak mümkün olmadığı için parmak titremesi tolerans olarak 12 piksel
    /// civarında tutulur.
    /// </summary>

                    public const double LongPressMoveTolerance = 12;

    public const double LongPressScrollTolerance = 4;

    /// <summary>
    /// can is called only for items that carry a permission. For example, on an Occupied table a
    /// user who has OrderCreate and TakePayment but not OrderTransfer sees only the first four
    /// items. A status that is not listed gives an empty list.
    /// </summary>
    public static IReadOnlyList<TableMenuItem> For(TableStatus status, Func<Permission, bool> can)
    {
        TableMenuItem[] items = status switch
        {
            TableStatus.Empty =>
            [
                new(TableMenuAction.OpenOrder, "Sipariş aç", Permission.OrderCreate),
                new(TableMenuAction.Reserve, "Rezerve et", Permission.OrderCreate),
            ],
            TableStatus.Occupied =>
            [
                new(TableMenuAction.OpenOrder, "Siparişe bak", null),
                new(TableMenuAction.RequestBill, "Hesabı İste", Permission.OrderCreate),
                new(TableMenuAction.PrintBill, "Hesap Fişi Yazdır", Permission.OrderCreate),
                new(TableMenuAction.Pay, "Hesapla", Permission.TakePayment),
                new(TableMenuAction.MoveTable, "Masa Taşı", Permission.OrderTransfer),
                new(TableMenuAction.MergeTable, "Masa Birleştir", Permission.OrderTransfer),
                new(TableMenuAction.ChangeWaiter, "Garsonu Değiştir", Permission.OrderTransfer),
            ],
            TableStatus.BillRequested =>
            [
                new(TableMenuAction.Pay, "Hesapla", Permission.TakePayment),
                new(TableMenuAction.PrintBill, "Hesabı Bas", Permission.OrderCreate),
                new(TableMenuAction.OpenOrder, "Siparişe bak", null),
            ],
            TableStatus.Reserved =>
            [
                new(TableMenuAction.CustomerArrived, "Müşteri Geldi", Permission.OrderCreate),
                new(TableMenuAction.EditReservation, "Rezervasyonu Düzenle", Permission.OrderCreate),
                new(TableMenuAction.RemoveReservation, "Rezervasyonu Sil", Permission.OrderCreate),
            ],
            _ => [],
        };

        // The pattern is true when Permission is null, so those items skip the check and always
        // stay.
        return items.Where(i => i.Permission is not { } required || can(required)).ToList();
    }

    public static string Title(string tableName, TableStatus status) => $"{tableName} · {DisplayNames.Of(status)}";
}

// Basılı tutma hareketinin WPF'e bağlı olmayan, saf hesaplayıcısı.
public sealed class LongPressGesture
{
    /// <summary>
    /// _sx and _sy hold the Begin point. _active stays true from Begin until the pointer leaves the
    /// tolerance circle or Release or Cancel runs. _fired records that Tick has already reported
    /// this press.
    /// </summary>
    private double _sx, _sy;
    private bool _active, _fired;

    public LongPressGesture(int milliseconds = TableMenu.LongPressMilliseconds, double tolerance = TableMenu.LongPressMoveTolerance)
    {
        Milliseconds = milliseconds;
        Tolerance = tolerance;
    }

    public int Milliseconds { get; }
    public double Tolerance { get; }
    public bool IsActive => _active;
    public bool HasFired => _fired;

    public void Begin(double x, double y)
    {
        _sx = x; _sy = y; _active = true; _fired = false;
    }

    public void Move(double x, double y)
    {
        if (!_active) return;
        double dx = x - _sx, dy = y - _sy;
        // Squared distances avoid a square root. With a tolerance of 12 the limit is 144, so a
        // move of (9, 9), which is 162, disarms the press, while (8, 8), which is 128, does not.
        // Only Begin re-arms it.
        if (dx * dx + dy * dy > Tolerance * Tolerance) _active = false;
    }

    /// <returns>Bu çağrı bekleyen tetiklemeyi bitirdiyse true.</returns>
    public bool Tick(double elapsedMilliseconds)
    {
        // The caller measures the time since Begin and calls this repeatedly. It returns true once
        // per press, after Milliseconds, and only while the press is still active.
        if (!_active || _fired || elapsedMilliseconds < Milliseconds) return false;
        _fired = true;
        return true;
    }

    /// <returns>Etkileşim bitti; bir kez tetiklendiyse true döner.</returns>
    public bool Release()
    {
        // The fired flag is read before the reset, so the caller can still tell a long press from
        // a tap.
        bool f = _fired;
        _active = false; _fired = false;
        return f;
    }

    /// <summary>
    /// Cancel resets the same state as Release but reports nothing.
    /// </summary>
    public void Cancel() => _active = _fired = false;
}
