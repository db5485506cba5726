/*
 * Summarises expenses: posted count and total, voided count, and the largest category.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance;

public sealed record ExpenseTotals(
    int PostedCount,
    Money PostedTotal,
    int VoidedCount,
    string BiggestCategory,
    Money BiggestCategoryTotal);
