using System;

namespace TalroVia.Application.Printing;

/// <summary>
/// What a reprint is asked for.
/// </summary>
/// <param name="BusinessNumber">
/// The internal sequence number of the document.
/// </param>
public readonly record struct ReprintRequest(Guid DocumentUid, string BusinessNumber, bool IsVoided);

/// <summary>
/// The copy count, its marker, and when it was taken.
/// </summary>
public readonly record struct ReprintOutcome(
    int CopyNumber,
    ReceiptMarkerKind Kind,
    bool BeyondLimit,
    DateTimeOffset TakenAt);
