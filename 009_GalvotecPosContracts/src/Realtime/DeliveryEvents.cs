using System;
using Galvotec.Pos.Contracts.Delivery;

namespace Galvotec.Pos.Contracts.Realtime;

// Kurye ekranı bir durum geçişi kurye zincirini aşar diye reddedilince (ör.
// "pending → picked_up") izleme/yükleme ekranları "Alındı" USMS'da görünürken hâlâ
// izleme ekranında kalan siparişi yansıtamıyordu; sessiz başarısızlık görünür olur.
public sealed record DeliveryStatusRejectedEvent(
    Guid Id,
    Guid OrderId,
    int OrderNo,
    DeliveryChannel Channel,
    string DisplayCode,
    DeliveryOrderStatus RejectedStatus,
    DeliveryOrderStatus? CurrentStatus,
    string Error,
    DateTimeOffset At);

// Kurye ekranı (istek-tazelemeden olaya çekildi) USMS çöküşünü
// fark edebilesin diye yayını kuyruk tamponu + ExceptionPolicy ile kemerine perçinler.
// Tampon/politika doluyken izleme ekranı her çağrıyı 30 sn'lik tazelemeye, kurye
// ekranı HİÇBİR şeyi görmeden düşürürdü. Bu olay o belirsizliği çözer:
// Connected=false → relay USMS ile bağlantısını kaybetti; Connected=true → geri geldi.
// PendingUpdates = kuyruktaki MESAJ sayısı (relay'in sendQueue'sundaki ufak durum
// güncellemeleri — Cidersuyu 3teslim paketleri DEĞİL; yalnız rakam, secret yok).
public sealed record DeliveryRelayStuckEvent(
    int PendingUpdates,
    bool Connected,
    // "Bağlı ama bloke" = en eski bekleyen
    // güncelleme StuckMinutes dakikadır iletilmemiş; ekran "bağlantı yok" yerine
    // "online çözücü durdu + en eski sipariş X dk geride" gösterir (bir sonraki
    // olay bildirimi de yeniden tetiklenir). StuckMinutes yalnız 'Bağlı ve bloke'
    // bildirimlerinde dolu; diğerlerinde 0 ("Eski:" etiketi o zaman boş).
    System.DateTimeOffset StuckSince,
    int StuckMinutes,
    bool Resolved,
    DateTimeOffset At);

// Düşük stok uyarısı. Primary hesabın ilgili şubesi içindeki sıcak tüketim olayı,
// eşiğe düşen/asgarinin altına inen stoklar için yayınlar. Donuk/PO/void event sonucu biten
// satırlar da aynı kanaldan geçer. DİKKAT: StockItem.Quantity'yi kalıcı düşen MANUEL düzeltme
// (ArtırStok/AzaltStok) event üretmez — manuel eksiltme kasıtlı bu tetikte yok; eşik uyarısı
// bilinçli en fazla "event tarafı" olarak güncellenir, bilmeden kabul edilmiş bir tüketim
// dürtüsü değildir.
public sealed record StockAlertRaisedEvent(
    Guid StockItemId, string Name, string Code, Inventory.StockUnit Unit,
    decimal Quantity, decimal? MinQuantity,
    Inventory.StockLevelStatus Status, Inventory.StockLevelStatus PreviousStatus,
    DateTimeOffset At);
