/*
 * Declares the intent kinds for five navigation areas: barcode labels, customers, products,
 * purchases and stock. Each enum is numbered from 1, so a default zero value matches no named
 * intent. Only the barcode-label kinds carry the BarcodeLabels edition feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Navigation;

[EditionFeature(Feature.BarcodeLabels)]
public enum BarcodeLabelsIntentKind
{
    OpenPrint = 1,
    PrintProducts = 2,
    PrintGoodsReceived = 3,
    PrintCount = 4,
    OpenDesigns = 5,
    NewDesign = 6,
    EditDesign = 7,
    PrintPromotion = 8,
    PrintDevices = 9,
}

public enum CustomerIntentKind
{
    OpenAccount = 1,
    OpenGroup = 2,
    OpenStatement = 3,
    OpenDetails = 4,
    OpenHistory = 5,
}

public enum ProductsIntentKind
{
    OpenPage = 1,
    FilterList = 2,
    ShowProduct = 3,
    NewProduct = 4,
    ShowGroupPrices = 5,
}

public enum PurchasesIntentKind
{
    OpenPage = 1,
    ShowSupplier = 2,
    NewOrder = 3,
    ShowOrder = 4,
    NewReceipt = 5,
    ShowReceipt = 6,
    EnterBill = 7,
    ShowBill = 8,
    Pay = 9,
    ShowPayment = 10,
    NewReturn = 11,
    ShowReturn = 12,
    OrdersToReceive = 13,
    /// <summary>
    /// The numbers are explicit, so reordering these members does not change the value of any of
    /// them.
    /// </summary>
    BillsToPay = 14,
}

public enum StockIntentKind
{
    OpenPage = 1,
    ShowProduct = 2,
    NewAdjustment = 3,
    ShowAdjustment = 4,
    ShowCount = 5,
    ShowTransfer = 6,
    TraceBatch = 7,
    ShowSerial = 8,
    AddSerials = 9,
    SetLevels = 10,
    ShowIncompleteDevices = 11,
}
