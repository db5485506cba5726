using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// How this computer came to know about another one, kept apart from identity
/// so that a claimed name can never be confused with a found address.
///
/// The distinction is the whole point of keeping the two sets apart: a computer
/// both found and claimed is present, while a computer claimed but not found is
/// shown as such rather than as offline, because offline says something about
/// it that nobody here has demonstrated.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PeerSource
{
    /// <summary>Heard announcing itself on the local network.</summary>
    Broadcast = 1,

    /// <summary>
    /// Only ever something the operator typed. Never an observation: knowing
    /// that somebody said where another computer was is not knowing that it
    /// is there.
    /// </summary>
    ManualAddress,
}
