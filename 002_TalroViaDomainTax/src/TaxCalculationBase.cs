using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// The amount a component's rate is applied to.
    /// </summary>
    public enum TaxCalculationBase
    {
        /// <summary>The taxable amount before any tax.</summary>
        NetValue = 1,

        /// <summary>The taxable amount after applying prior taxable components.</summary>
        GrossValue = 2,

        /// <summary>Quantity-based, e.g. petroleum levy.</summary>
        Quantity = 3,

        /// <summary>Applied to the amount of another named component.</summary>
        OtherComponentBase = 4
    }
}
