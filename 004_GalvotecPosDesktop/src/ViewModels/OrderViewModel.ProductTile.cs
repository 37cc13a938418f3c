/*
 * Handles leaving the order screen, sending pending lines to the kitchen and checking whether the
 * delivery ticket is stale. Both commands call SaveAsync(true) when there is something unsent, and
 * stop before navigating if it returns false.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel
{
    [RelayCommand]
    private async Task BackAsync()
    {
        IsMoreOpen = false;
        // && binds tighter than ||, so this is true when HasPending is set or any loaded line
        // still has Added status.
        if (HasPending || _order?.Lines is { } lines && lines.Any(l => l.Status == LineStatus.Added))
        {
            if (IsEditable)
            {
                // A failed save keeps the user on this screen.
                if (!await SaveAsync(true))
                {
                    return;
                }
            }
        }

        if (IsEditable)
        {
            await Ctx.Navigator.ToFloorAsync();
            return;
        }

        await Ctx.Navigator.ToFloorAsync();
    }

    /// <summary>Bekleyen satırları mutfağa gönderir; masa siparişinde ardından salon planına döner.</summary>
    [RelayCommand]
    private async Task SaveOrderAsync()
    {
        if (!HasPending && !(_order?.Lines.Any(l => l.Status == LineStatus.Added) ?? false))
        {
            ShowToast(Resources.Strings.Order_NothingToSend);
            return;
        }

        if (!await SaveAsync(true))
        {
            return;
        }

        // Replayed sends show no toast.
        if (!LastWasReplayed)
        {
            // With a count of 3, the count-formatted message is shown; with 0, the generic sent
            // text is used.
            ShowToast(_lastSentCount > 0
                ? string.Format("{0} ürün mutfağa gönderildi", _lastSentCount)
                : Resources.Strings.Order_Sent);
        }

        // With no order loaded, the context's type decides.
        if ((_order?.Type ?? _context.Type) == OrderType.DineIn)
        {
            await Ctx.Navigator.ToFloorAsync();
        }
    }

    /// <summary>
    /// Teslimat fişinin güncel olup olmadığını sunucudan okur; okunamazsa güncel sayar.
    /// </summary>
    private async Task RefreshDeliveryTicketStaleAsync(Guid orderId)
    {
        try
        {
            var status = await Ctx.Api.GetDeliveryTicketStatusAsync(orderId);
            // The order may have changed during the await, so a late result is dropped.
            if (_order?.Id == orderId)
            {
                DeliveryTicketStale = status.IsStale;
            }
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TimeoutException || ex is NotSupportedException || ex is OperationCanceledException)
        {
            DeliveryTicketStale = false;
        }
    }
}
