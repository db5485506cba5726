using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>One rendered row of a financial statement — a chart account, or a computed
/// subtotal flagged by <see cref="IsSubtotal"/>. <see cref="LabelKey"/> is the key of the label
/// the owner sees.</summary>

[EditionFeature(Feature.FinanceReports)]
public readonly record struct StatementLine(
    int AccountCode,
    string LabelKey,
    Money Amount,
    bool IsSubtotal = false);
