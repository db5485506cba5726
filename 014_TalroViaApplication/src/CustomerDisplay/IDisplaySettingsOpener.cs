using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// Opens the customer display's settings.
/// </summary>
[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public interface IDisplaySettingsOpener
{
    /// <summary>
    /// Check before calling Open; Open still reports whether it worked.
    /// </summary>
    bool CanOpen { get; }

    bool Open();
}
