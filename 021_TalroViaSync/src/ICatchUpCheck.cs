using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>
/// A check the application registers before it serves rows to another device.
/// </summary>
/// <remarks>
/// Device scoped, because catching up is this device's own position against the stream that owns each missing row.
/// </remarks>
public interface ICatchUpCheck
{
    /// <summary>The name logged when this check is what held the engine back</summary>
    string Name { get; }

    /// <summary>
    /// Names are logged when this check holds the engine back, so they should tell checks apart.
    /// </summary>
    int Run();
}
