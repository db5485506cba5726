using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What has gone wrong, in the words the screen uses.
///
/// These are the three conditions the health checks
/// already word. They are deliberately not the finer
/// distinctions the facts pass keeps: that pass must tell a lost mount apart
/// from a lost master PC, because one is refused and the other may become
/// local, and the screen does not need to.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum SplitBrainKind
{
    /// <summary>
    /// More than one computer presents this identity, or we are shown one that
    /// is not ours. This number is never really missing: it is a computer to
    /// identify and position, because the register may have been loaded from a
    /// supplied backup.
    /// </summary>
    DuplicateIdentity = 1,

    /// <summary>More than one computer presents the master PC authority.</summary>
    TwoMasterPcs,

    /// <summary>
    /// A computer presents authority for a different branch, or the wrong one.
    /// Only ever an observation in this slice; acting on it so that this
    /// computer stops acting on that one is separate.
    /// </summary>
    ForeignMasterClaim,
}
