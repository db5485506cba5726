using System;

using TalroVia.Core.Time;

namespace TalroVia.Application.Numbering;

/// <summary>
/// What the ledger decides about a requested next number, as opposed to what the cashier is told about it. Several of these
/// read alike on the skin, so the program keeps the distinction in the type rather than rediscovering it at every call site.
/// </summary>
public enum NextNumberVerdict
{
    /// <summary>The requested number does not run above what the series has already used, so it would issue a repeat.</summary>
    NotAboveHighestUsed,

    /// <summary>The requested number would sit below the series' starting number.</summary>
    BelowStartingNumber,

    /// <summary>The requested number cannot back down past its first step without running out of range.</summary>
    OutOfRange,

    /// <summary>The requested number is the next one the ledger would hand out anyway.</summary>
    NoChange,

    /// <summary>The ledger would hand out the requested number on its next run.</summary>
    Applied,

    /// <summary>No series carries the supplied UUIDv7.</summary>
    UnknownSeries,

    /// <summary>The series or its occasion could not be resolved, so there is no line from which the next number moves.</summary>
    Invalid
}

/// <summary>
/// What <see cref="SaveNextNumberOperation" /> answers with. <see cref="Verdict" /> is the single word the surface shows; the
/// rest says which series was judged, the larger of the two maxima it held to, the lowest number the request could have asked
/// for, and the rendered document number, so whoever is looking at the series list can be told which counter was touched
/// without a second query.
/// </summary>
/// <param name="Verdict">The outcome the skin leads with.</param>
/// <param name="SeriesUid">The UUIDv7 the request arrived as.</param>
/// <param name="Fault">Why the series could not be looked at, when <paramref name="Verdict" /> is <see cref="NextNumberVerdict.Invalid" />.</param>
/// <param name="HighestUsed">The larger of the two maxima the verdict held to — <c>null</c> only when the series had issued nothing at all.</param>
/// <param name="LowestAllowed">The lowest number the request could have asked for.</param>
/// <param name="RequestedDocumentNumber">The document number the requested number renders to, or empty when it cannot be rendered.</param>
public sealed record NextNumberOutcome(
    NextNumberVerdict Verdict,
    Guid SeriesUid,
    NumberingSeriesFault Fault = NumberingSeriesFault.None,
    long? HighestUsed = null,
    long LowestAllowed = 0,
    string RequestedDocumentNumber = "");

/// <summary>
/// A request to set the next number on a numbering series. The UUIDv7 is the request's own member, so one operation serves the
/// whole catalogue.
///
/// <para>
/// <paramref name="Instant" /> and <paramref name="Calendar" /> together pin the business day to which the series' occasion is
/// cut, and so the period whose counter the request applies to.
/// </para>
/// </summary>
/// <param name="SeriesUid">The UUIDv7 of the numbering series.</param>
/// <param name="NextNumber">The number the user is asking next.</param>
/// <param name="Instant">The business day's point of truth, as a single <see cref="DateTimeOffset" />.</param>
/// <param name="Calendar">How the business day cuts.</param>
public sealed record SaveNextNumber(Guid SeriesUid, long NextNumber, DateTimeOffset Instant, BusinessDayCalendar Calendar);
