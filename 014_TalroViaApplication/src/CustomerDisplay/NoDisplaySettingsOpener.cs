using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// The opener for a platform without display settings: cannot open, opens nothing.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class NoDisplaySettingsOpener : IDisplaySettingsOpener
{
    /// <inheritdoc />
    public bool CanOpen => false;

    /// <inheritdoc />
    public bool Open() => false;
}
