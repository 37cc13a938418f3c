using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Menu;

namespace Galvotec.Tests.Core;

public sealed class MenuTests
{
    [Fact]
    public void Takeaway_and_delivery_prices_replace_the_menu_price_and_other_channels_are_refused()
    {
        var product = new Product(Guid.NewGuid(), "Lahmacun", 80m, Guid.NewGuid());
        product.SetChannelPrices([(null, OrderType.TakeAway, 70m), (null, OrderType.Delivery, 90m)]);

        Assert.Equal(70m, LineBuilder.Build(product, null, 10m, 1m, null, [], [], priceChannel: OrderType.TakeAway).UnitPrice);
        Assert.Equal(80m, LineBuilder.Build(product, null, 10m, 1m, null, [], [], priceChannel: OrderType.DineIn).UnitPrice);
        OrderKit.Throws("validation_failed", () => product.SetChannelPrices([(null, OrderType.Channel, 60m)]));
    }
}
