using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Variants;

/// <summary>
/// How taking stock out of a main product came out.
/// </summary>
[EditionFeature(Feature.Variants)]
public enum AdjustMainStockOutVerdict
{
    /// <summary>
    /// Posted is the only code that means stock left the books.
    /// </summary>
    Posted = 1,

    /// <summary>
    /// Nothing on the books: the product holds no stock, so there is
    /// nothing to remove.
    /// </summary>
    NothingLeft = 2,

    /// <summary>
    /// The approval codes tell a cancelled request apart from a refused one.
    /// </summary>
    NotPermitted = 3,
    ApprovalCancelled = 4,
    ApprovalRefused = 5,
    Refused = 6,
}
