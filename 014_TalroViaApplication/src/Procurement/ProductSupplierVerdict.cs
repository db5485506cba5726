using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;

namespace TalroVia.Application.Procurement;

/// <summary>The page-local answer of a one-row supplier-details save.</summary>
#pragma warning disable CA1040
[EditionFeature(Feature.ProductSuppliers)]
public enum ProductSupplierVerdict
{
    /// <summary>Saved — the refreshed row is <see cref="ProductSupplierPageWrite.Changed"/>.</summary>
    Applied = 1,

    /// <summary>Nothing to save; the page keeps what it shows.</summary>
    NothingToDo,

    /// <summary>The product no longer exists.</summary>
    UnknownProduct,

    /// <summary>A weighed product has no notion of a reference supplier.</summary>
    ProductCannotHaveSuppliers,

    /// <summary>The supplier is unknown — gone, or a different company's.</summary>
    UnknownSupplier,

    /// <summary>The supplier is archived: a mapping given after the switch-off would be a forgotten lot.</summary>
    SupplierArchived,

    /// <summary>
    /// No mapping joins these two. Linking is not what this save does — a reference row under the
    /// supplier's own code is exactly what a purchase line copies in silently, pricing a sale by a
    /// guess, which is the trap the whole-row editor warns about.
    /// </summary>
    NotLinked,

    /// <summary>
    /// The code already names another mapping for this supplier.
    /// </summary>
    CodeTaken,
    /// <summary>
    /// The code is not one the store will accept.
    /// </summary>
    CodeInvalid,
    /// <summary>
    /// This user may not set a reference cost.
    /// </summary>
    CostNotPermitted,
    /// <summary>
    /// The cost given cannot be a reference cost.
    /// </summary>
    CostInvalid,

    /// <summary>A reference cost dated after today — the last-cost selection could never reach it.</summary>
    DateInFuture,

    /// <summary>
    /// The quoted unit does not fit the product.
    /// </summary>
    QuotedUnitInvalid,

    /// <summary>Another writer changed the mapping meanwhile. The page says so plainly.</summary>
    Raced,

    /// <summary>The store refused the write: this branch may not change the product's suppliers.</summary>
    BranchNotAuthorized,
}
#pragma warning restore CA1040
