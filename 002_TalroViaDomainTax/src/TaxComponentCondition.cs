using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// Conditions a component can attach to applying.
    /// </summary>
    /// <remarks>
    /// A closed enum — deliberately not free text. Free text here would be an
    /// expression language wearing a friendly face, and an expression language
    /// is real risk to carry for a condition most businesses never use.
    /// </remarks>
    public enum TaxComponentCondition
    {
        /// <summary>Applies unconditionally.</summary>
        Always = 1,

        /// <summary>
        /// Applies only when the buyer is unregistered — the Sindh provincial
        /// Sales Tax on Services 13% is charged on services rendered to an
        /// unregistered buyer in Sindh.
        /// </summary>
        BuyerUnregistered = 2
    }
}
