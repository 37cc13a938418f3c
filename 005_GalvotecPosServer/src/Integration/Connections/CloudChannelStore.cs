using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Model;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>
/// Paket teslimatı bulutu üzerindeki bir kanal hesabı — kanal, kanal-tarafı
/// mağaza kimliği, bağlantı bilgileri ve son çekim durumu.
/// </summary>
public sealed record CloudChannelStore(
    Guid Id,
    DeliveryChannelKind Channel,
    string ChannelStoreId,
    bool Enabled,
    string BaseUrl,
    List<string> CredentialKeys,
    bool? IsOpenOnChannel,
    DateTimeOffset? LastPolledAt,
    string? LastError)
{
}
