using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>One group in the list.</summary>
/// <param name="Uid">The group's unique key.</param>
/// <param name="Name">The group's name, the screen's title.</param>
/// <param name="NameUrdu">The group's name in Urdu, or empty.</param>
/// <param name="Customers">How many customers sit in it, ready to print.</param>
/// <param name="Discount">What a sale to the group saves, ready to print.</param>
/// <param name="IsArchived">Whether the group is retired.</param>
/// <param name="CanRestore">Whether the group can be brought back.</param>
/// <param name="ArchivedText">What marks a retired group.</param>
/// <param name="RestoreText">What the refusal to restore says.</param>
[EditionFeature(Feature.GroupOffers)]
public sealed record CustomerGroupRowViewModel(
    Guid Uid,
    string Name,
    string NameUrdu,
    string Customers,
    string Discount,
    bool IsArchived,
    bool CanRestore,
    string ArchivedText,
    string RestoreText)
{
    /// <summary>Whether the group carries an Urdu name.</summary>
    public bool HasUrdu => NameUrdu.Length > 0;
}
