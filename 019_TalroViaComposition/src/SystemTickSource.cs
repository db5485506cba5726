using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The monotonic tick count the trial clock measures a run interval from:
/// <see cref="Environment.TickCount64"/>, since the operating system started
/// and immune to wall-clock writes.
/// </summary>
[EditionFeature(Feature.Licensing)]
internal sealed class SystemTickSource : ITickSource
{
    /// <summary>
    /// Milliseconds, 64-bit, so it does not wrap as the 32-bit count does after about 49.7 days.
    /// </summary>
    public long TickCount64 => Environment.TickCount64;
}
