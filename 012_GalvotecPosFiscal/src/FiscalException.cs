using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>ÖKC işleminin sebebi <see cref="Code"/> ile bildirilen hatası.</summary>
public class FiscalException : Exception
{
    public FiscalException(FiscalErrorCode code, string? message, Exception? inner = null)
        : base(message, inner) => Code = code;

    public FiscalErrorCode Code { get; }
}

/// <summary>
/// Bağlantı kopması gibi geçici hata. <see cref="CommandDelivered"/> false ise komutun ÖKC'ye
/// ulaşmadığı kesindir ve güvenle yeniden denenebilir.
/// </summary>
public class FiscalTransientException : FiscalException
{
    public FiscalTransientException(string message, bool commandDelivered = false, Exception? inner = null)
        : base(FiscalErrorCode.ConnectionLost, message, inner) => CommandDelivered = commandDelivered;

    /// <summary>Komut cihaza ulaşmış olabilir mi.</summary>
    public bool CommandDelivered { get; }
}
