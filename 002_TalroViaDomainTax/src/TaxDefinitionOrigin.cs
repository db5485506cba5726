using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// Where a tax definition came from.
    /// </summary>
    /// <remarks>
    /// Prices are snapshotted at sale time; taxes are <em>not</em>, because at
    /// the FBR level the sale <em>is</em> its tax — TaxCategoryCode, NTN, and
    /// the reporting flag live on the definition. Tax therefore carries
    /// provenance: whether it was shipped or created by the business, and when
    /// a real tax authority source was verified — in proleptic-*UTC* ticks, on
    /// the same contract as the rest of the tax surface.
    /// </remarks>
    public enum TaxDefinitionOrigin
    {
        /// <summary>Created by the business.</summary>
        Business = 1,

        /// <summary>Seeded from the shipped tax pack.</summary>
        Shipped = 2
    }
}
