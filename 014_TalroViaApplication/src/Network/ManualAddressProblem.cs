using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Values start at one, so a default of zero is never taken as a problem.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum ManualAddressProblem
{
    /// <summary>Nothing was entered.</summary>
    Empty = 1,

    /// <summary>Was neither an address nor a computer's name.</summary>
    NotAnAddress,

    /// <summary>
    /// Named a port other than ours. Going to it anyway would be an attempt on
    /// somebody else's machine with our credentials, so it is refused rather
    /// than tried.
    /// </summary>
    PortNotUsed,

    /// <summary>
    /// Resolves to this computer. Its own listener reports its own counters,
    /// which can satisfy every check and contain no terminal that has ever
    /// worked: the same mirror the forest query and every topology check
    /// already exclude.
    /// </summary>
    NotAnotherComputer,
}
