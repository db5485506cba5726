namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// What an answer can say and what it feeds, separated, because saying what happened and feeding it are different
/// actions and one result has to carry both the words and the results -- a refusal with none still has to put up the
/// words, and a staff reprint feeds without any. One invoice translated these twice, once for the paper and once for
/// the sale that was found; the two copies kept the tax number for a refused reprint because nothing grouped what a
/// shell reads with what pacing compares on.
/// </remarks>
public enum SaleReprintKind { Sent = 1, NoPrinter = 2, Refused = 3, NeedsApproval = 4, Failed = 5 }
