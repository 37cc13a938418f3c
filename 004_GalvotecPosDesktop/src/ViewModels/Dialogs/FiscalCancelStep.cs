namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>İptal dialog adımları — talep üst dialog'da, akompta ayrı.</summary>
public enum FiscalCancelStep
{
    /// <summary>Neden + e-posta formu.</summary>
    Form,

    /// <summary>İptal yazdırılıyor (engelleyici).</summary>
    Waiting,

    /// <summary>Akompta iptal edildi (başarı detayı).</summary>
    Done,

    /// <summary>Akom iptali başarısız.</summary>
    Failed
}
