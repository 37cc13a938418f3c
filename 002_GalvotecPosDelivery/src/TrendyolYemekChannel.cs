// TrendyolYemekChannel.cs — Trendyol Yemek (TGO) kanalı.
//
// Polling tabanlı; sipariş çekmek ve durum bildirmek için TGO'nun
// entegratör API'si kullanılır.
//
// Kimlik:
//   trendyol.supplierId  (config, paket adresi)
//   trendyol.apiKey      (Basic auth kullanıcı adı, Base64'lenir)
//   trendyol.apiSecret   (Basic auth parolası)
