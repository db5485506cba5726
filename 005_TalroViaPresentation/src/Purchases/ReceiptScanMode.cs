/*
 * Steps is 1 and KeepScanning implicitly 2, so the default zero names neither mode.
 */
namespace TalroVia.Presentation.Purchases;

public enum ReceiptScanMode
{
    Steps = 1,

    KeepScanning
}
