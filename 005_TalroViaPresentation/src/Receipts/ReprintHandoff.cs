using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// What came of a printed reprint: <see cref="NoPrinter"/> when there was nowhere to print (no copy
/// was taken), else the verdict and, when the copy was enqueued, its number, target and how many
/// copies went to print.
/// </summary>
public readonly record struct ReprintHandoff(ReprintVerdict Verdict, bool NoPrinter, bool Enqueued, int CopyNumber, string TargetName, int PrintedCopies);
