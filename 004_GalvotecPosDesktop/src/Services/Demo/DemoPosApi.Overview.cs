using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Tam bellek-içi <see cref="IPosApi"/> uygulaması — demo modu. Gerçek bir sunucu
/// kurmadan uygulamanın TÜM akışlarını dener: masa aç / sipariş / ödeme + İKRAM / mutfak
/// / KDS / vardiya (FN · ZRaporu + kasa hareketleri) · stok (hareketler + kart detayı + EKLE)
/// / müşteriler · raporlar / paneller / ayarlar. Veriler açılışta <see cref="DemoSeed"/>
/// ile gelir; açılıştan sonra yapılan her şey bellekte kalır (uygulama kapanınca gider) —
/// gerçekçi bir deneme için.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
}
