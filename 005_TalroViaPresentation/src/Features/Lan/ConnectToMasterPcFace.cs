using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>What the connect-to-a-Master-PC page shows.</summary>
[EditionFeature(Feature.Lan)]
public enum ConnectToMasterPcFace
{
    /// <summary>Choose.</summary>
    Choose,

    /// <summary>Connecting.</summary>
    Connecting,

    /// <summary>Connected.</summary>
    Connected,
}
