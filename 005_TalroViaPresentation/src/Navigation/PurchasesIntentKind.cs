/*
 * Purchases intent kinds numbered explicitly from 1 to 14 in declaration order. Because zero names
 * no kind, an unset value can be told apart from every real one.
 */
namespace TalroVia.Presentation.Navigation;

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

    BillsToPay = 14
}
