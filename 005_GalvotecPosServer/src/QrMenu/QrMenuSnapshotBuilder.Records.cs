/*
 * Records used by Build: the table input it reads, and the request, body bytes and version it
 * returns.
 */
namespace Galvotec.Pos.Server.QrMenu;

public sealed record QrTableSource(Guid Id, string Name, string AreaName, bool Passive = false)
{
}

public sealed record QrMenuSnapshot(Galvotec.Pos.Contracts.QrMenu.QrMenuPublishRequest Request,
    byte[] Body,
    string Version);
