namespace TalroVia.Persistence.Licensing;
/// <summary>
/// Limits on the size of stored licence memory.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Licensing)]
public static class LicenceMemoryPlatformLimits
{
    /// <summary>
    /// The upper size of a memory document accepted by the platform file writer.
    /// </summary>
    public const int MaximumBytes = 16 * 1024;
}
