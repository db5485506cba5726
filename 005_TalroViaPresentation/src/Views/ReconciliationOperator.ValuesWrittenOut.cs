/*
 * Reconciliation operators: none, plus, minus, equals.
 */
namespace TalroVia.Presentation.Views;

public enum ReconciliationOperator
{
    None = 0,
    Plus = 1,
    Minus = 2,
    Equals = 3,
}
