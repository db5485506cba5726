using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Judges whether a licence token's edition fits the build it is to be accepted under.
/// </summary>
[EditionFeature(Feature.LanSealing)]
public static class EditionLicence
{
    /// <summary>
    /// Whether the claims admit the running build.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>
    /// <see cref="EditionFit.NoEdition"/> — the claims name no edition, and the token is not a refresh.
    /// </item>
    /// <item>
    /// <see cref="EditionFit.UnrecognisedEdition"/> — the claims name a code this build cannot read.
    /// </item>
    /// <item>
    /// <see cref="EditionFit.OtherEdition"/> — the edition is understood and is not this build's, or the build has
    /// no edition at all.
    /// </item>
    /// </list>
    /// </remarks>
    [SuppressMessage(
        "Design",
        "CA1062:Validate arguments of public methods",
        Justification = "ThrowIfNull is the CA1062-recognised null guard.")]
    public static EditionFit Judge(LicenceTokenClaims claims, ProductEdition? build)
    {
        ArgumentNullException.ThrowIfNull(claims);

        // A missing edition code is refused as naming no edition.
        if (claims.EditionCode is null)
            return EditionFit.NoEdition;

        // The code is present but does not parse to a known edition, which is told apart from a
        // missing code.
        if (claims.Edition is not { } claimed)
            return EditionFit.UnrecognisedEdition;

        // A build with no edition fits no licence that names one.
        if (build is not { } built)
            return EditionFit.OtherEdition;

        return built == claimed ? EditionFit.Fits : EditionFit.OtherEdition;
    }
}
