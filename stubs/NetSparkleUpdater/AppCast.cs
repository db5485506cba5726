// Stand-in for NetSparkleUpdater (not served by any registry here): the parsed appcast.
namespace NetSparkleUpdater;

/// <summary>An appcast as <see cref="AppCastHandlers.XMLAppCastGenerator"/> read it: its items in feed order.</summary>
public sealed class AppCast
{
    /// <summary>The releases the feed lists, in the order it lists them.</summary>
    public List<AppCastItem> Items { get; } = [];
}
