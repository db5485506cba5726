namespace TalroVia.Application.Inventory
{
    /// <summary>What set off a stock integrity check.</summary>
    public enum IntegrityCheckTrigger
    {
        /// <summary>
        /// After a restore or a sync catch-up, stock is re-derived because its records may have
        /// changed beneath it.
        /// </summary>
        AfterRestore = 1,
        AfterSyncCatchUp = 2,
        Scheduled = 3,
        OnDemand = 4,
    }

    /// <summary>The kind of movement a stock change is grouped under.</summary>
    public enum MovementBucket
    {
        /// <summary>
        /// The ledger groups every change into one of these five.
        /// </summary>
        Received = 1,
        Sold = 2,
        Returned = 3,
        Transferred = 4,
        Adjusted = 5,
    }
}
