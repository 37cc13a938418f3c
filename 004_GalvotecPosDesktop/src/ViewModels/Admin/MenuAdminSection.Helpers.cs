/*
 * Helpers for the menu admin section: they turn channel price text into price requests, hold
 * fetched QR menu image states, and pair tax rates with display strings.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Services;
namespace Galvotec.Pos.Desktop.ViewModels.Admin;
public sealed partial class MenuAdminSection : AdminSection
{
    internal static TimeSpan SavedMarkDuration { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Returns false only when TryChannelPrice rejects the text. A success with no value adds
    /// nothing and still returns true, so the caller can tell a bad entry from one with no price.
    /// </summary>
    private static bool TryAddChannelPrice(int? index, OrderType channel, string text, List<ProductChannelPriceRequest> prices)
    {
        if (!TryChannelPrice(text, out decimal? price))
        {
            return false;
        }

        if (price.HasValue)
        {
            prices.Add(new ProductChannelPriceRequest
            {
                PortionIndex = index,
                Channel = channel,
                Price = price.Value
            });
        }

        return true;
    }
    /// <summary>
    /// Holds QR image states for categories and products by id, and each entry may hold null.
    /// </summary>
    private sealed class QrStateFetch
    {
        public Dictionary<Guid, QrMenuImageState?> Categories { get; } = new Dictionary<Guid, QrMenuImageState?>();
        public Dictionary<Guid, QrMenuImageState?> Products { get; } = new Dictionary<Guid, QrMenuImageState?>();
    }
    internal sealed record TaxRateChoice(TaxRateDto Rate, string Text, string Detail);
}
