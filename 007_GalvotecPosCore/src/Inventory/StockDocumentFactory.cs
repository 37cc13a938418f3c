using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Ters kayıt belgesi üretimi.</summary>
internal static class StockDocumentFactory
{
    /// <summary>Orijinal belgenin satırlarıyla ters belge açar. Yetki kontrolü çağıran
    /// tarafta yapıldığından belge tüm yetkilerle oluşturulur.</summary>
    public static StockDocument ReversalOf(StockDocument original, int no, DateOnly businessDate,
        OpContext ctx)
    {
        // The copied context has every permission and only covers building the reversal document.
        // The caller must already have checked StockManage.
        var elevated = new OpContext(ctx.UserId, ctx.UserName, PermissionNames.All, ctx.Now,
            ctx.DeviceId, ctx.Approver, null, null, 0m);
        var doc = new StockDocument(original.Type, no, businessDate, original.WarehouseId, elevated);
        doc.SetNote(original.Note);
        foreach (var line in original.Lines)
            doc.AddReversalLine(line);
        doc.MarkAsReversalOf(original);
        return doc;
    }
}
