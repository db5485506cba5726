using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// How reprinting an unpaid bill went, as the words a cashier needs.
/// </summary>
/// <remarks>
/// Three casings, spelled by hand here the way the other port does: the wire values, the event names and
/// the YAML identifiers are UPPER_SNAKE, and a naive <c>ToUpperInvariant()</c> turns this one into
/// <c>NOT_PRINTED_YET</c> or, with a space, <c>NOT PRINTED YET</c> — a name nothing in the codebase
/// declares.
/// </remarks>
[EditionFeature(Feature.UnpaidReceipts)]
public enum UnpaidBillPrintOutcome { Printed = 1, NoPrinter = 2, Failed = 3, NotPrintedYet = 4 }
