namespace TalroVia.Application.Printing;

/// <summary>
/// What a reprint attempt came to. The excess case is distinct from a plain refusal so
/// the terminal can go on and ask for authorisation, rather than simply refusing.
/// </summary>
public readonly record struct ReprintResult(ReprintVerdict Verdict, ReprintOutcome? Outcome);
