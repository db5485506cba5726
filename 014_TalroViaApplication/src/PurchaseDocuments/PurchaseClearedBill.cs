using TalroVia.Core.Monetary;

namespace TalroVia.Application.PurchaseDocuments;

/// <summary>
/// One bill a supplier payment voucher clears: the bill's number and the amount of this payment
/// applied to it.
/// </summary>
public sealed record PurchaseClearedBill(string DocumentNumber, Money Amount);
