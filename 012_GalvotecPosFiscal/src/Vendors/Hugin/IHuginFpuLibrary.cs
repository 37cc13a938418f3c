/*
 * Wraps a Hugin fiscal printer library that covers connecting, cashier sign-in, building and
 * closing or voiding receipts, and reports. Every member except Connect, IsMatchedBefore and
 * Disconnect returns a string, so callers must interpret the text of each reply.
 */
namespace Galvotec.Pos.Fiscal.Vendors.Hugin;

public interface IHuginFpuLibrary
{
    bool Connect(HuginConnectRequest request);

    bool IsMatchedBefore { get; }

    void Disconnect();

    string CheckPrinterStatus();

    string SignInCashier(int id, string password);

    string PrintDocumentHeader();

    /// <summary>
    /// weighable is passed as an int, not a bool.
    /// </summary>
    string PrintDepartment(int deptId, decimal quantity, decimal amount, string name, int weighable);

    string PrintAdjustment(int adjustmentType, decimal amount, int percentage);

    string PrintSubtotal(bool hardcopy);

    string PrintPayment(int paymentType, int index, decimal paidTotal);

    string GetEFTAuthorisation(decimal amount, int installment, string cardNumber);

    string PrintRemarkLine(string[] lines);

    string CloseReceipt(bool slipCopy);

    string VoidReceipt();

    string PrintXReport(int copy);

    string PrintZReport();

    /// <param name="lastZ">1=son Z'den bu yana, 0=son fatura</param>
    string GetLastDocumentInfo(bool lastZ);

    string ClearError();
}
