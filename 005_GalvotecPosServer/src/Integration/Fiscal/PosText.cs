/// <summary>Server texts shared by the order and reservation flows.</summary>
public static class PosText
{
    public const string OrderMutationLeaseAlreadyConsumed = "Sipariş kilidi zaten devredildi.";
    public const string PreOrderRevisedNote = "DEĞİŞTİ — önceki ön sipariş fişi geçersizdir.";
}
