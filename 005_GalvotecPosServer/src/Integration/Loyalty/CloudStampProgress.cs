namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Bir kampanyada biriken damga sayısı ve hedef için gereken damga sayısı.
/// </summary>
public sealed record CloudStampProgress(Guid CampaignId, string CampaignName, int Stamps, int Required);
