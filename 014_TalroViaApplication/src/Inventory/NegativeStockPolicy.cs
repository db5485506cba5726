namespace TalroVia.Application.Inventory
{
    /// <summary>The shop's rule for stock going below zero.</summary>
    public enum NegativeStockPolicy
    {
        /// <summary>
        /// Allowed lets stock go below zero without asking.
        /// </summary>
        Allowed = 1,
        Blocked = 2,
        AllowedWithApproval = 3,
    }

    /// <summary>The answer to whether a document may take stock below zero.</summary>
    public enum NegativeStockVerdict
    {
        /// <summary>
        /// Sufficient means the stock covers the document, so the policy was never consulted.
        /// </summary>
        Sufficient = 1,
        Allow = 2,
        Block = 3,
        /// <summary>
        /// Follows from AllowedWithApproval: the document waits for an approver.
        /// </summary>
        RequireApproval = 4,
    }
}
