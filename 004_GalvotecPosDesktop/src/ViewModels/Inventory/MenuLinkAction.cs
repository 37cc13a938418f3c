namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Düzenleme kartındaki menü bağlantısı eyleminin türü.</summary>
public enum MenuLinkAction
{
    /// <summary>Mevcut bağlantı aynen korunur.</summary>
    Keep,

    /// <summary>Var olan bir menü ürünüyle eşleştir.</summary>
    Existing,

    /// <summary>Seçili isimle yeni menü ürünü yarat ve bağla.</summary>
    New,

    /// <summary>Bağlantıyı kopar (envanter kalemi kalır).</summary>
    Unlink
}
