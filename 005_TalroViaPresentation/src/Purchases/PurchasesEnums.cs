/*
 * Declares purchase-screen enums: goods-received view modes, the input boxes on a line, money
 * sentence kinds, posted footer states and receipt scanning modes.
 */
namespace TalroVia.Presentation.Purchases;

public enum GoodsReceivedMode
{
    List = 0,
    Editor = 1,
    Document = 2,
}

public enum LineBox
{
    Quantity = 0,
    Lot = 1,
    Expiry = 2,
    Price = 3,
    Mrp = 4,
}

public enum MoneySentenceKind
{
    OweMore = 1,
    OweLess = 2,
    OweSame = 3,
    TheyOwe = 4,
}

public enum PostedFooterKind
{
    Entered = 1,
    Posted = 2,
    Voided = 3,
}

public enum ReceiptScanMode
{
    Steps = 1,
    KeepScanning = 2,
}
