namespace TalroVia.Persistence.Inventory;

/// <summary>Who a stock write is made by: the signed-in user and, when on a till, its register.</summary>
public readonly record struct StockMovementContext(Guid UserUid, Guid? RegisterUid);
