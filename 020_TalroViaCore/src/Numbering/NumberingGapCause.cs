namespace TalroVia.Core.Numbering;

/// <summary>
/// Why a number is missing from a series. Only <see cref="IssuanceSuspended"/> and
/// <see cref="AuthorizationOverride"/> are asserted by a record (<see cref="NumberingGapExplanation"/>);
/// the others are conclusions <see cref="NumberingGapReport"/> reaches from the archive's coverage.
/// </summary>
/// <remarks>The last block names the same causes under the words the settings screen uses.</remarks>
public enum NumberingGapCause
{
    /// <summary>Nothing in the evidence explains the hole.</summary>
    Unexplained = 0,

    /// <summary>The hole lies at or below the height sealed out of scope: an archived document holds it.</summary>
    ArchivedOutOfScope = 1,

    /// <summary>The archive's seals were not read, so the hole may be held by a document nobody searched.</summary>
    ArchiveNotSearched = 2,

    /// <summary>An audited change to the series' configuration suspended issuance over these numbers.</summary>
    IssuanceSuspended = 3,

    /// <summary>An administrator override allowed these numbers to be skipped.</summary>
    AuthorizationOverride = 4,

    /// <summary>Another word for <see cref="ArchivedOutOfScope"/>.</summary>
    ArchivedDocumentHoldsIt = ArchivedOutOfScope,

    /// <summary>Another word for <see cref="ArchiveNotSearched"/>.</summary>
    StillScanning = ArchiveNotSearched,

    /// <summary>Another word for <see cref="IssuanceSuspended"/>.</summary>
    Reconfigured = IssuanceSuspended,

    /// <summary>Another word for <see cref="AuthorizationOverride"/>.</summary>
    Overridden = AuthorizationOverride,
}
