namespace Galvotec.Pos.Fiscal.Vendors.Token;

/// <summary>
/// Token'ın entegrasyon COM nesnesine (<c>TIntegrationHub</c>) erişim — PInvoke değil.
/// </summary>
public interface ITokenIntegrationHub : IDisposable
{
    /// <summary>
    /// The callback receives a bool and a string that report the device's state.
    /// </summary>
    void SetDeviceStateCallback(Action<bool, string> callback);
    /// <summary>
    /// The callback receives a type code from TokenSerialType and a string payload, and returns an
    /// int to the hub.
    /// </summary>
    void SetSerialInCallback(Func<int, string, int> callback);

    /// <summary>
    /// GetFiscalInfo: cihazın mali bilgilerini JSON olarak döner.
    /// </summary>
    string GetFiscalInfo();

    /// <returns>Resultcode kökünden; 0 başarı.</returns>
    int SendBasket(string json);

    /// <summary>
    /// Returns a result code; by analogy with SendBasket, 0 likely means success.
    /// </summary>
    int SendPayment(string json);

    int GetActiveDeviceIndex();

    void DeleteCommunication();

    void ReConnect();
}

/// <summary>
/// Token TIntegrationHub serialIn 'type' değerleri.
/// </summary>
public static class TokenSerialType
{
    /// <summary>
    /// These values are codes sent by the device and have gaps, so they must not be renumbered.
    /// </summary>
    public const int BasketStatus = 1;
    public const int SaleInfo = 3;
    public const int NotOnSaleScreen = 9;
    public const int PaymentResponse = 10;
}

/// <summary>
/// Token ödeme tipi kodları.
/// </summary>
public static class TokenPaymentType
{
    /// <summary>
    /// These are the device's own payment type codes, with gaps, so each value has to match the
    /// device exactly.
    /// </summary>
    public const int Cash = 1;
    public const int Cheque = 2;
    public const int CreditCard = 3;
    public const int Food = 7;
    public const int Unpaid = 8;
    public const int Treat = 9;
    public const int Points = 11;
    public const int VirtualPos = 12;
    public const int Mobile = 13;
    public const int EMoney = 14;
    public const int OpenAccount = 17;
    public const int MoneyTransfer = 18;
    public const int GiftCard = 20;
}
