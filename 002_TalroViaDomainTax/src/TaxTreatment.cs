using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// How a tax group's components are treated.
    /// </summary>
    /// <remarks>
    /// <see cref="TaxTreatment.Standard" /> is the common case: its
    /// <see cref="TaxGroup.Components" /> apply. Every other treatment ignores
    /// the components entirely and charges no tax. They are distinct values
    /// rather than one flag because each is reported differently.
    /// </remarks>
    public enum TaxTreatment
    {
        /// <summary>The group's components apply.</summary>
        Standard = 1,

        /// <summary>Taxed at zero.</summary>
        ZeroRated = 2,

        /// <summary>Exempt — no tax, not a refund.</summary>
        Exempt = 3,

        /// <summary>Falls outside the scope of tax.</summary>
        OutOfScope = 4,

        /// <summary>Not taxable at all.</summary>
        NotTaxed = 5
    }
}
