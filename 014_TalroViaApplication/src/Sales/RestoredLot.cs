using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sales;

/// <summary>
/// One sold line's lot as a restore printed it, set against what the restored database holds now.
/// </summary>
[EditionFeature(Feature.SerialAndVariant)]
public sealed record RestoredLot
{
    /// <summary>
    /// The line on the printed slip this lot belongs to, matched against the restored database.
    /// </summary>
    public required int LineNumber { get; init; }
    public required Guid ProductUid { get; init; }
    public required string ProductName { get; init; }

    /// <summary>What the restored database holds that it can sell in its place.</summary>
    public required IReadOnlyList<BatchChoice> Choices { get; init; }
}

/// <summary>Why a sold lot could not be sold from as printed.</summary>
[EditionFeature(Feature.SerialAndVariant)]
public enum RestoredLotReason
{
    /// <summary>The slip recorded NO lot at this line.</summary>
    NoLotNamed = 1,

    /// <summary>The lot is past its use-by date versus today's clock.</summary>
    Expired = 2,

    /// <summary>The lot is not there to sell from — never shown, archived, or another product's.</summary>
    Unavailable = 3,
}

/// <summary>The three things a restore-mismatch screen offers for the line.</summary>
[EditionFeature(Feature.SerialAndVariant)]
public enum RestoredLotAction
{
    /// <summary>
    /// The actions a restore-mismatch screen offers for the line: replace the lot, choose again, or
    /// take the line out.
    /// </summary>
    Replaced = 1,
    Choose = 2,
    Removed = 3,
}
