using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>A target whose order lines can be fired to the kitchen.</summary>
public interface IKitchenFireTarget
{
    /// <summary>Fires every line not yet sent to the kitchen and returns the fired lines.</summary>
    IReadOnlyList<CartLineInput> FireUnfiredLines(DateTimeOffset atUtc);

    /// <summary>Removes a line that was already fired and returns it.</summary>
    CartLineInput RemoveFiredLine(long lineId);
}

/// <summary>The size attached when a dish is fired to the kitchen.</summary>
[EditionFeature(Feature.Kds)]
public enum KitchenQuantitySize
{
    /// <summary>
    /// Numbering starts at 1, so default(KitchenQuantitySize), which is 0, matches no named member
    /// and can be told apart from a size that was actually chosen.
    /// </summary>
    Large = 1,
    /// <summary>
    /// The numeric values are part of the contract, so keep them fixed if they are stored or sent
    /// anywhere.
    /// </summary>
    ExtraLarge = 2,
}

/// <summary>The result of removing a line after it was fired.</summary>
[EditionFeature(Feature.Kds)]
public enum RemoveFiredLineVerdict
{
    /// <summary>The line was already fired.</summary>
    Applied = 1,

    /// <summary>The line had not been fired yet.</summary>
    NotFired = 2,
}

/// <summary>How a receipt is matched when searching for a return.</summary>
public enum ReturnSearchMode
{
    /// <summary>Search by receipt number. Default.</summary>
    Number = 0,
    /// <summary>Search by customer.</summary>
    Customer = 1,
    /// <summary>Filter by day.</summary>
    Day = 2,
    /// <summary>Search by product name.</summary>
    Product = 3,
}
