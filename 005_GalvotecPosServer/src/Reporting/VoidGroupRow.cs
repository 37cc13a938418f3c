namespace Galvotec.Pos.Server.Reporting;

/// <summary>İptal kullanıcıya göre özet kırılımı.</summary>
public sealed record VoidGroupRow(Guid UserId, int Count, decimal Amount);
