/*
 * Records holding a table's QR card data and the card's branding.
 */
namespace Galvotec.Pos.Desktop.Domain;

public sealed record QrCardItem(string TableName, string AreaName, string Url);

public sealed record QrCardBranding(string BusinessName, byte[]? Logo, string PrimaryColor);
