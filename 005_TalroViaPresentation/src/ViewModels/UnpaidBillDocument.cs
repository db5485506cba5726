using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Which document an unpaid bill is held on, for the screen that says what was shown.</summary>
/// <remarks>
/// Named rather than inferred from the sale's lines: an empty list is exactly what "Other money, nothing
/// to sell" produces, and that lands on purpose.
/// </remarks>
[EditionFeature(Feature.UnpaidReceipts)]
public enum UnpaidBillDocument { Receipt = 1, Invoice = 2 }
