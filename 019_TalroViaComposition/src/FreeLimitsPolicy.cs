/*
 * Holds one fixed product limit, tagged with edition feature None.
 */
namespace TalroVia.Composition;

using TalroVia.Core.Editions;

[EditionFeature(Feature.None)]
internal static class FreeLimitsPolicy
{
    /// <summary>
    /// As a const, the value 20 is copied into each caller at compile time.
    /// </summary>
    public const int MaxProducts = 20;
}
