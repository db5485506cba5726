namespace TalroVia.Application.Inventory
{
    /// <summary>The filter chips of the stock screen.</summary>
    public enum StockListChip
    {
        /// <summary>
        /// Every product, unfiltered.
        /// </summary>
        All,
        Low,
        Out,
        /// <summary>
        /// Separate from Out: Out is nothing held, BelowZero is stock read under zero.
        /// </summary>
        BelowZero,
        Expiring,
    }

    /// <summary>The columns the stock screen sorts by.</summary>
    public enum StockListSort
    {
        Name,
        OnHand,
        Value,
        Status,
        Category,
        Sku,
    }

    /// <summary>How a product's stock stands.</summary>
    public enum StockStatus
    {
        /// <summary>
        /// Starts at one, so zero is no status.
        /// </summary>
        Ok = 1,
        Low = 2,
        Out = 3,
        BelowZero = 4,
        Expiring = 5,
    }

    /// <summary>How a product's stock is tracked.</summary>
    public enum TrackingKind
    {
        /// <summary>
        /// None means quantity only, without lot, date or serial.
        /// </summary>
        None,
        Expiry,
        Batch,
        Serial,
    }
}
