using TalroVia.Application.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>The "this product has more than one sellable batch open — which one?" question a
/// non-interactive pass defers rather than saving under a FEFO pick the cashier never saw;
/// the interactive caller asks the operator.</summary>
/// <param name="Description">The product's display name, for whatever surface asks.</param>
/// <param name="Choices">Every candidate batch — see <see cref="BatchChoice"/>.</param>
public readonly record struct PendingBatchChoice(string Description, IReadOnlyList<BatchChoice> Choices);
