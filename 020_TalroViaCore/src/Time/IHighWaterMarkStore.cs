namespace TalroVia.Core.Time;

/// <summary>
/// Where the device's <see cref="HighWaterMark"/> is kept between sessions.
/// </summary>
/// <remarks>
/// A write that returns is durable; one that cannot be made throws, so derived time never runs
/// ahead of what is on disk.
/// </remarks>
public interface IHighWaterMarkStore
{
    /// <summary>The stored mark, or <see cref="HighWaterMark.None"/> when none was ever written.</summary>
    HighWaterMark Read();

    /// <summary>Persists <paramref name="mark"/> in place of the stored one.</summary>
    void Write(HighWaterMark mark);
}
