using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which sale rule a signed override waives is part of what the signature means: the
/// same approver, PIN and reason must not leave the shop with eighty-seven boxes moved
/// more than once. The two are separate rules on purpose.
/// </summary>
[EditionFeature(Feature.MedicineBatch)]
public enum BatchOverrideKind
{
    /// <summary>Sell a box out of order, without offering newer boxes first.</summary>
    Fefo = 1,

    /// <summary>Sell a box through the shop's stop-sale dates.</summary>
    Expiry = 2
}
