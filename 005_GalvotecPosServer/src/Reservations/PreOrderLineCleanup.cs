using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Mutfağa henüz gitmemiş bir ön siparişin satırlarını siler; ön siparişin kendisi (menü, not,
/// kapora) kalır. Silme, çağıranın SaveChanges'i ile birlikte yazılır.
/// </summary>
internal static class PreOrderLineCleanup
{
    public static void Clear(PosDbContext db, ReservationPreOrder preOrder)
        => db.RemoveRange(preOrder.Lines.ToList());
}
