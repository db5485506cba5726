/*
 * Outcomes are Done 1, NoPrinter 2 and Failed 3, so zero names none.
 */
namespace TalroVia.Presentation.Sales;

public enum CompletionDocumentOutcome
{
    Done = 1,

    NoPrinter,

    Failed
}
