/*
 * Each key joins a channel prefix (getir., trendyol., dh. or migros.) to a credential name.
 * Because they are const strings they are compiled into callers, so changing a value needs
 * dependent code rebuilt, and an entry stored under the old value will no longer match.
 */
namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Entegratör kimlik bilgilerinin ICredentialVault içindeki anahtarları
/// </summary>
public static class ChannelCredentialKeys
{
    public const string GetirAppSecretKey = "getir.appSecretKey";
    public const string GetirRestaurantSecretKey = "getir.restaurantSecretKey";
    public const string GetirChainMenuId = "getir.chainMenuId";
    public const string TrendyolSupplierId = "trendyol.supplierId";
    public const string TrendyolApiKey = "trendyol.apiKey";
    public const string TrendyolApiSecret = "trendyol.apiSecret";
    /// <summary>
    /// The dh. group holds six keys, more than any other prefix here.
    /// </summary>
    public const string DhUsername = "dh.username";
    public const string DhPassword = "dh.password";
    public const string DhChainCode = "dh.chainCode";
    public const string DhPlatformKey = "dh.platformKey";
    public const string DhPlatformRestaurantId = "dh.platformRestaurantId";
    public const string DhGlobalEntityId = "dh.globalEntityId";
    public const string MigrosApiKey = "migros.apiKey";
}
