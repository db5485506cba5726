using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Reported through the connect progress in this order: code, then licence, then preparing.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum MasterPcConnectStage
{
    /// <summary>Checking the code with the master PC.</summary>
    CheckingCode = 1,

    /// <summary>Checking the licence the master PC sent.</summary>
    CheckingLicence,

    /// <summary>Setting this computer up from the branch's own settings.</summary>
    Preparing,
}
