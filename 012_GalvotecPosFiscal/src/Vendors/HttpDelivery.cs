using System.Net.Http;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>HTTP/TLS mali bellek sürücüleri için paylaşılan teslim sınıflandırması.</summary>
internal static class HttpDelivery
{
    /// <summary>
    /// Yalnız istek gönderilmeden önce gerçekleşen hatalar (ad çözümleme, bağlantı, TLS el sıkışması)
    /// işlemin ÖKC'ye ulaşmadığını ispatlar; diğer hatalar teslim belirsizliği olarak kalır.
    /// </summary>
    public static bool MaybeDelivered(HttpRequestException ex)
    {
        // These categories fail before any request bytes are written, so the register cannot have
        // received the operation.
        if (ex.HttpRequestError is HttpRequestError.NameResolutionError
                                or HttpRequestError.ConnectionError
                                or HttpRequestError.SecureConnectionError)
            return false;

        // .NET yaygın DNS/bağlantı reddi hatalarını SocketException içinde taşır. Belirsiz kalanlar
        // güvenli tarafta kalınarak teslim edilmiş varsayılır.
        if (ex.InnerException is System.Net.Sockets.SocketException se &&
            se.SocketErrorCode is System.Net.Sockets.SocketError.NetworkUnreachable
                               or System.Net.Sockets.SocketError.ConnectionRefused
                               or System.Net.Sockets.SocketError.HostUnreachable
                               or System.Net.Sockets.SocketError.HostNotFound)
            return false;

        // Any other failure, such as a timeout or a dropped connection after sending, may have
        // reached the register and counts as possibly delivered.
        return true;
    }
}
