/*
 * Comparisons for a sale total filter: at least, at most, between.
 */
namespace TalroVia.Presentation.ViewModels;

public enum SaleTotalOperator
{
    AtLeast = 0,
    AtMost = 1,
    Between = 2,
}
