namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the trade-in undo advice the four undo surfaces show read from the one
/// translation channel.
/// </summary>
public static class TradeInUndoStringKeys
{
    /// <summary>"... can no longer be returned to stock - it has already gone out. The refund can still be made, but restoring the stock needs a stock count or an adjustment."</summary>
    public static readonly ResourceKey VoidDeviceGone = ResourceKey.For("trade-in.undo.void.device_gone");

    /// <summary>"... can no longer be returned to stock - the device was removed without its history being recorded. The refund can still be made, but restoring the stock needs a stock count or an adjustment."</summary>
    public static readonly ResourceKey VoidDeviceUnknown = ResourceKey.For("trade-in.undo.void.device_unknown");

    /// <summary>"The items sold are brought back into stock and the refund is paid out. The item worked on in the trade is not restored - it needs a stock count or an adjustment."</summary>
    public static readonly ResourceKey VoidNeedsProfessional = ResourceKey.For("trade-in.undo.void.needs_professional");

    /// <summary>"This belongs to a trade-in: the credit, the device taken, the contract, and the receipt all depend on it being right."</summary>
    public static readonly ResourceKey CameFromTradeIn = ResourceKey.For("trade-in.undo.came_from_trade_in");

    /// <summary>"Correcting it means reversing the trade-in refund and taking the device back out of stock. It cannot be corrected while it is here - and if it has already been sold on, there is no device left to take back."</summary>
    public static readonly ResourceKey CorrectHasTradeIn = ResourceKey.For("trade-in.undo.correct.has_trade_in");
}
