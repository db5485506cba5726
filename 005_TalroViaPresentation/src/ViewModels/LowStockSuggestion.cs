using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One product suggested for the order being built because its stock is low, with the quantity
/// suggested for it.</summary>
public readonly record struct LowStockSuggestion(Guid ProductUid, string Name, string Sku, Quantity Quantity);
