namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The stock screen's one read.
    /// </summary>
    public interface IStockListSource
    {
        /// <summary>
        /// The whole list for the given scope.
        /// </summary>
        StockListSnapshot Read(StockListScope scope);
    }
}
