namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Önceden bilgi ver kalemi wizard adımları.</summary>
public enum CounterTopUpStep
{
    /// <summary>Tutar girişi.</summary>
    Amount,

    /// <summary>Fiş fotoğrafı (atla ile geç).</summary>
    Slip,

    /// <summary>Geldi mi? (Geldi / Gelmedi).</summary>
    Received,

    /// <summary>Müşterinin bize gösterdiği QR text'ini tara.</summary>
    Scan,

    /// <summary>POS imza doğrulama.</summary>
    Verify,

    /// <summary>Onaylandı.</summary>
    Done,

    /// <summary>Hata.</summary>
    Failed
}
