/*
 * Lists the transport a fiscal device link uses, with Serial as the zero default.
 */
namespace Galvotec.Pos.Fiscal.Models;

public enum FiscalConnectionKind
{
    Serial = 0,
    UsbCom = 1,
    Tcp = 2,
    Cloud = 3
}
