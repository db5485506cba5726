using FluentIcons.Common;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One returned item in <see cref="ReturnCompletionContent"/>'s list.
/// Read from the return's common surface, so a sale return and a purchase return cannot
/// present differently in their own words.</summary>
public readonly record struct ReturnCompletionLine(
    string Name,
    Quantity Quantity,
    Money Amount,
    bool InPack = false);

/// <summary>One of the ways a return's value comes back (a refund destination, or a debit right):
/// how much via which method — the same reading the settlement line lists.</summary>
public readonly record struct ReturnCompletionSettlement(string Name, Money Amount, Symbol Icon);

/// <summary>One labelled amount the return names on its own line.</summary>
public readonly record struct CompletionReturnLineViewModel(string Label, string AmountText);

/// <summary>One document the overlay names — a destination facet the sale or the purchase made.</summary>
public readonly record struct CompletionDocumentLinkViewModel(string Label, string Number);
