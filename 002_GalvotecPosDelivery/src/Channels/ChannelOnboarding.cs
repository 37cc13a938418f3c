/*
 * Holds a fixed, in-memory catalogue of connection guides for delivery channels and answers
 * lookups against it. All is built once as a static list of four Guide records. Each pairs a
 * channel kind with display labels, help text, the ChannelField entries the restaurant must or may
 * fill, and a Supported flag. For picks a channel's guide from All, and RestaurantKeys reduces
 * that guide to the set of its field keys; both read only All and keep no other state. The store
 * identifier is described by StoreIdLabel and StoreIdHint rather than listed as a field, so it
 * never appears among the field keys.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>Restoranın kanal için doldurduğu tek bir alan.</summary>
/// <param name="Key">Mağaza ayar anahtarı.</param>
/// <param name="Label">Kutunun yanındaki ad.</param>
/// <param name="Secret">Gizli değer (API anahtarı vb.).</param>
/// <param name="Required">Alanın doldurulması zorunlu mu.</param>
/// <param name="Hint">Değerin nereden bulunacağına dair kısa açıklama.</param>
public sealed record ChannelField(string Key, string Label, bool Secret, bool Required, string? Hint);

/// <summary>Teslimat kanallarını bağlamak için restorana gösterilen rehberler ve her kanalın
/// restorandan istediği alanlar.</summary>
public static class ChannelOnboarding
{
    /// <summary>
    /// Scans All in order and returns the first guide whose Channel matches. Because First is used,
    /// a channel kind with no guide throws InvalidOperationException rather than returning null.
    /// The Supported flag is not checked, so a guide marked Supported false is still returned and
    /// callers must test it themselves.
    /// </summary>
    public static ChannelOnboarding.Guide For(DeliveryChannelKind channel) =>
        All.First(g => g.Channel == channel);

    /// <summary>
    /// Projects the guide's fields to their Key values and collects them into a HashSet with
    /// ordinal comparison, so lookups are exact and case-sensitive. Required is ignored: the first
    /// guide's three fields are all optional, yet its set still holds all three keys, and a guide
    /// with one field yields a one-key set. An unknown channel throws through For.
    /// </summary>
    public static IReadOnlySet<string> RestaurantKeys(DeliveryChannelKind channel) =>
        For(channel).Fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>Restoranın kanalı bağlamadan önce okuması gereken kısa rehber.</summary>
    /// <param name="Name">Restoranın göreceği kanal adı.</param>
    /// <param name="StoreIdLabel">Şube/mağaza kimliğinin platformdaki dilde karşılığı.</param>
    /// <param name="StoreIdHint">Bu kimliğin nereden bulunacağının bir cümlesi.</param>
    /// <param name="Fields">Kanalın restorandan istediği alanlar.</param>
    /// <param name="WhereToFind">Anahtarların nerede olduğunun bir cümlesi.</param>
    /// <param name="Application">Platform başvurusu/entegratörlük durumunun bir cümlesi.</param>
    /// <param name="Supported">Henüz bağlanamayan kanal <c>false</c>'tur.</param>
    public sealed record Guide(
        DeliveryChannelKind Channel,
        string Name,
        string StoreIdLabel,
        string StoreIdHint,
        IReadOnlyList<ChannelField> Fields,
        string WhereToFind,
        string Application,
        bool Supported);

    /// <summary>
    /// Entries are listed in a fixed order and each has a distinct Channel, so For never has to
    /// choose between duplicates. Secret marks fields whose values are credentials. Required
    /// differs per guide: the first guide's fields are all optional while the others' are required.
    /// The last guide has Supported false, meaning its channel cannot yet be connected even though
    /// its fields are listed.
    /// </summary>
    public static IReadOnlyList<Guide> All { get; } =
    [
        new Guide(
            DeliveryChannelKind.Yemeksepeti,
            "Yemeksepeti",
            "POS şube kimliği (remoteId)",
            "Yemeksepeti entegrasyon ekibinin şubeniz için verdiği POS kimliği.",
            [
                new ChannelField("dh.platformRestaurantId", "Platform restoran kimliği", false, false,
                    "Yemeksepeti restoran panelindeki restoran numarası."),
                new ChannelField("dh.platformKey", "Platform anahtarı (platformKey)", false, false,
                    "Yemeksepeti'nin şube eşleştirmesinde verdiği anahtar; yoksa boş bırakın."),
                new ChannelField("dh.globalEntityId", "Ülke/marka kodu (globalEntityId)", false, false,
                    "Türkiye için Yemeksepeti'nin bildirdiği kod (ör. YS_TR)."),
            ],
            "Yemeksepeti Partner Portal'da şube bilgileri; POS kimliği Yemeksepeti entegrasyon ekibi " +
                "tarafından \"Lokmo (GALVOTEC)\" entegrasyonu açılınca verilir.",
            "GALVOTEC'nın Delivery Hero POS entegratörlük başvurusu (NDA + PGP anahtarı) tamamlanmalı. Başvuru " +
                "sürüyorsa siparişler gelmez.",
            Supported: true),
        new Guide(
            DeliveryChannelKind.GetirYemek,
            "Getir Yemek",
            "Getir restoran kimliği",
            "Getir restoran panelindeki restoran ID'si.",
            [
                new ChannelField("getir.restaurantSecretKey", "Restoran gizli anahtarı (restaurantSecretKey)", true, true,
                    "Getir'in restoranınıza verdiği entegrasyon anahtarı (Getir İşletme destek ekibinden istenir)."),
            ],
            "Getir İşletme panelinde restoran bilgileri; gizli anahtarı Getir destek ekibinden \"POS " +
                "entegrasyonu: Lokmo (GALVOTEC)\" diyerek isteyin.",
            "Getir yeni API başvurusu almıyor; Getir siparişleri çoğunlukla Trendyol Go entegrasyonu " +
                "üzerinden gelir. Mevcut entegratör hesabı yoksa Trendyol kartını kullanın.",
            Supported: true),
        new Guide(
            DeliveryChannelKind.TrendyolYemek,
            "Trendyol Yemek",
            "Mağaza kimliği (storeId)",
            "Trendyol satıcı panelindeki şube/mağaza numarası.",
            [
                new ChannelField("trendyol.supplierId", "Satıcı kimliği (supplierId)", false, true,
                    "Satıcı paneli → Hesap Bilgilerim → Entegrasyon Bilgileri."),
                new ChannelField("trendyol.apiKey", "API anahtarı (API Key)", true, true,
                    "Aynı sayfadaki API Key."),
                new ChannelField("trendyol.apiSecret", "API gizli anahtarı (API Secret)", true, true,
                    "Aynı sayfadaki API Secret."),
            ],
            "Trendyol Go satıcı paneli → Hesap Bilgilerim → Entegrasyon Bilgileri: Satıcı ID, API Key, " +
                "API Secret. Entegratör olarak \"GALVOTEC\" seçilir/yazılır.",
            "Platform başvurusu gerekmez (açık API); GALVOTEC entegratör adı kullanılır. İlk kurulumda " +
                "Trendyol'dan test siparişiyle doğrulanır.",
            Supported: true),
        new Guide(
            DeliveryChannelKind.MigrosYemek,
            "Migros Yemek",
            "Migros şube kodu",
            "Migros Yemek restoran panelindeki şube kodu.",
            [
                new ChannelField("migros.apiKey", "Şube API anahtarı", true, true,
                    "Restoran paneli → POS Entegrasyonları → POS Firması: Lokmo (GALVOTEC) seçilince verilen anahtar."),
            ],
            "Migros Yemek restoran paneli → POS Entegrasyonları → POS Firması listesinde \"GALVOTEC / Lokmo\" " +
                "seçilir, şube API anahtarı alınır.",
            "GALVOTEC ile Migros arasında POS firması anlaşması henüz yok; liste GALVOTEC'yı göstermediği " +
                "sürece bağlanamaz.",
            Supported: false),
    ];
}
