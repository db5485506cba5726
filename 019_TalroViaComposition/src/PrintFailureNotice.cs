using TalroVia.Application.Printing;

namespace TalroVia.Composition;

/// <summary>
/// The failure of one print: the document being printed, its business number, the print job, the
/// reason, and an optional detail.
/// </summary>
public readonly record struct PrintFailureNotice(
    Guid DocumentUid,
    string BusinessNumber,
    Guid JobUid,
    PrintFailureReason Reason,
    string? Detail);
