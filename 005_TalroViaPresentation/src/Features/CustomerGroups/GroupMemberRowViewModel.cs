using System;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>One customer in a group's roster.</summary>
/// <param name="Uid">The customer's unique key.</param>
/// <param name="Name">The customer's name.</param>
/// <param name="Phone">The customer's phone number, or empty.</param>
/// <param name="IsArchived">Whether the customer is retired.</param>
/// <param name="Direction">Who owes whom, absent with no balance.</param>
/// <param name="Balance">The balance, ready to print.</param>
/// <param name="ArchivedText">What marks a retired customer.</param>
[EditionFeature(Feature.GroupOffers)]
public sealed record GroupMemberRowViewModel(
    Guid Uid,
    string Name,
    string Phone,
    bool IsArchived,
    BalanceDirection? Direction,
    string Balance,
    string ArchivedText)
{
    /// <summary>Who owes whom, the default direction when there is no balance.</summary>
    public BalanceDirection ShownDirection => Direction.GetValueOrDefault();

    /// <summary>Whether the customer carries a phone number.</summary>
    public bool HasPhone => Phone.Length > 0;
}
