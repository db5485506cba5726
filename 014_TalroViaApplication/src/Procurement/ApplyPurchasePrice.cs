using TalroVia.Core.Monetary;
namespace TalroVia.Application.Procurement;
/// <summary>A stock lot as it stood before the price change.</summary>
public sealed record LotInStock(Guid BatchUid, Money? Mrp, Core.Quantities.Quantity Quantity);
/// <summary>
/// NewPrice and NewMrp may be null; LotsBefore holds each lot as it stood before the change.
/// </summary>
public sealed record PurchasePriceChange(Guid ProductUid, Money? NewPrice,
    Money? NewMrp, bool SetLotMrp, IReadOnlyList<LotInStock> LotsBefore);
/// <summary>
/// LotsChanged and LotsRefused count lots separately for the one product.
/// </summary>
public sealed record PurchasePriceResult(Guid ProductUid, PurchasePriceVerdict Verdict, int LotsChanged, int LotsRefused);
