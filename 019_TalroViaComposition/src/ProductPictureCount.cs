using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// How many products the lazy picture fetch has still to bring down – and how
/// much of the catalogue has one at all.
/// </summary>
/// <param name="Total">
/// Products whose document reached this dataset (live or tombstone).
/// </param>
/// <param name="Held">Of those, how many have a picture object.</param>
/// <remarks>
/// A tombstone is counted on both sides: it needs neither a picture nor one fetched.
/// </remarks>
[EditionFeature(Feature.NetworkCoordination)]
public readonly record struct ProductPictureCount(int Total, int Held)
{
    /// <summary>
    /// Products still wanting a picture, and the only number the fetch reads.
    /// </summary>
    public int Missing { get => Math.Max(0, Total - Held); }
}
