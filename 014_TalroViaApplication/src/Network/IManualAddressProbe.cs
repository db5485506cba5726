using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The interface behind entering the master PC's address by hand, for the
/// branch whose network cannot carry the broadcast pairing relies on.
///
/// It reports a verdict and reserves the word for programming faults, because
/// what its callers do about the two is not interchangeable: one is shown to
/// the operator and the other is logged. Everything that is a networking
/// question belongs in the verdict.
///
/// Local, like every reading the screen asks on render, so opening the prompt
/// cannot make the LAN listen.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IManualAddressProbe
{
    /// <summary>
    /// Network problems come back in the result; an exception means a programming fault. A null
    /// expected branch means there is no branch to compare the answer against. Reads local state,
    /// so opening the prompt does not start listening.
    /// </summary>
    Task<ManualAddressResult> ProbeAsync(string text, Guid? expectedBranch, CancellationToken cancellationToken = default);
}
