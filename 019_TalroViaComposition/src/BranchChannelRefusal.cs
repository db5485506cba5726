/*
 * Reasons a branch channel is refused; None, zero, is the default value.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

[EditionFeature(Feature.MultiBranchSync)]
public enum BranchChannelRefusal
{
    None = 0,
    NoAuthority = 1,
    NoDeviceKey = 2,
    NoCertificate = 3,
    NoPrivateKey = 4,
}
