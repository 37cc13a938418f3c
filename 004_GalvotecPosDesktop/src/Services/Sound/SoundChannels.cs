/*
 * Maps sound channels to their display names, spoken names, chime and voice file names, and
 * announcement text. It also builds the spoken announcement from a template. Each lookup is a
 * switch in which any value not listed falls to the general channel's entry. Announcement uses
 * DefaultAnnouncement when the template is null, empty or whitespace, and trims any other
 * template. It then replaces every occurrence of the channel placeholder, ignoring case, with the
 * spoken name. OrderSoundService uses FromDelivery to pick a channel for incoming delivery events,
 * and Announcement for TTS text.
 */
using Galvotec.Pos.Contracts.Delivery;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// Ses kanallarının adları, açıklamaları ve dosyaları.
/// <para>
/// Teslimat kanallarının sayısal sırası ses kanallarınınkinden farklıdır: <c>DeliveryChannel.Trendyol</c> = 3,
/// <c>.Getir</c> = 2; eşlemeyi <see cref="FromDelivery"/> yapar.
/// </para>
/// </summary>
public static class SoundChannels
{
    /// <summary>Varsayılan duyuru metni.</summary>
    public const string DefaultAnnouncement = "Yeni {Kanal} siparişi";

    /// <summary>Hatırlatma sesinin dosya adı.</summary>
    public const string ReminderVoiceFileName = "anons-hatirlatma.wav";

    /// <summary>Hatırlatma sesinde duyulan metin.</summary>
    public const string ReminderVoiceText = "Onay bekleyen siparişiniz var.";

    /// <summary>
    /// Fixed order for listing channels; Genel comes last.
    /// </summary>
    public static readonly IReadOnlyList<SoundChannel> All =
    [
        SoundChannel.Yemeksepeti, SoundChannel.Trendyol, SoundChannel.Getir, SoundChannel.Migros,
        SoundChannel.Telefon, SoundChannel.Genel,
    ];

    /// <summary>
    /// Maps by enum member, not numeric value, because the two enums number their members
    /// differently. Any delivery channel not listed, including values added later, becomes Genel.
    /// </summary>
    public static SoundChannel FromDelivery(DeliveryChannel channel) => channel switch
    {
        DeliveryChannel.Yemeksepeti => SoundChannel.Yemeksepeti,
        DeliveryChannel.Trendyol    => SoundChannel.Trendyol,
        DeliveryChannel.Getir       => SoundChannel.Getir,
        DeliveryChannel.Migros      => SoundChannel.Migros,
        _                           => SoundChannel.Genel,
    };

    /// <summary>Ayarlar listesinde (<i>kullanıcı</i>) gösterilen ad.</summary>
    public static string DisplayName(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "Yemeksepeti",
        SoundChannel.Trendyol => "Trendyol",
        SoundChannel.Getir => "Getir",
        SoundChannel.Migros   => "Migros Yemek",
        SoundChannel.Telefon  => "Telefon",
        _      => "Diğer",
    };

    /// <summary>Duyuruda geçen ad.</summary>
    public static string SpokenName(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "Yemeksepeti",
        SoundChannel.Trendyol => "Trendyol",
        SoundChannel.Getir => "Getir",
        SoundChannel.Migros => "Migros",
        SoundChannel.Telefon  => "telefon",
        _      => "yeni",
    };

    /// <summary>Ayarlarda gösterilen ses açıklaması.</summary>
    public static string MotifDescription(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "\"Ding ding\"",
        SoundChannel.Trendyol => "Nk anonsu",
        SoundChannel.Getir => "Yumuşak zil",
        SoundChannel.Migros   => "Nk anonsu",
        SoundChannel.Telefon  => "---",
        _      => "Telakı tonu",
    };

    /// <summary>Yerleşik ses dosyasının adı.</summary>
    public static string BuiltInFileName(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "ring-ding.wav",
        SoundChannel.Trendyol => "beep-announce.wav",
        SoundChannel.Getir => "tone-soft.wav",
        SoundChannel.Migros   => "beep-announce.wav",
        SoundChannel.Telefon  => "bell-loud.wav",
        _      => "tone-generic.wav",
    };

    /// <summary>İstendiğinde duyurulacak ses dosyasının adı.</summary>
    public static string VoiceFileName(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "anons-yemeksepeti.wav",
        SoundChannel.Trendyol => "anons-trendyol.wav",
        SoundChannel.Getir => "anons-getir.wav",
        SoundChannel.Migros   => "anons-migros.wav",
        SoundChannel.Telefon  => "anons-telefon.wav",
        _      => "anons-diger.wav",
    };

    /// <summary>Ses dosyasında duyulacak metin.</summary>
    public static string VoiceText(SoundChannel c) => c switch
    {
        SoundChannel.Yemeksepeti => "Yeni Yemeksepeti siparişi.",
        SoundChannel.Trendyol => "Yeni Trendyol siparişi.",
        SoundChannel.Getir => "Yeni Getir siparişi.",
        SoundChannel.Migros   => "Yeni Migros Yemek siparişi.",
        SoundChannel.Telefon  => "Yeni telefon siparişi.",
        _      => "Yeni sipariş.",
    };

    /// <summary>
    /// Duyuru metni: şablon boşsa <see cref="DefaultAnnouncement"/> kullanılır; kanal yer tutucusu
    /// büyük/küçük harf gözetmeden kanalın okunuşuyla değiştirilir.
    /// </summary>
    public static string Announcement(string? template, SoundChannel c)
        => (string.IsNullOrWhiteSpace(template) ? DefaultAnnouncement : template.Trim())
            .Replace(AnnounceKey.ChannelPlaceholder, SpokenName(c), StringComparison.OrdinalIgnoreCase);
}
