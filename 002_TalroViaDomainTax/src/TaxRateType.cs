using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// How a component's amount is determined.
    /// </summary>
    public enum TaxRateType
    {
        /// <summary>A rate as a fraction of the calculation base.</summary>
        Percentage = 1,

        /// <summary>A fixed amount per unit, e.g. petroleum levy.</summary>
        FixedPerUnit = 2,

        /// <summary>A fixed amount per document.</summary>
        FixedPerDocument = 3
    }
}
