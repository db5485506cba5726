using System.Collections.Generic;

using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Everything that describes the order as a whole on its way to the kitchen.
/// Kept apart from the lines themselves.
/// </summary>
/// <param name="OrderType">dine-in, takeaway or delivery - <c>null</c> where the setting is off.</param>
/// <param name="TableNumber">the table the order belongs to.</param>
/// <param name="TokenNumber">the KOT number - the key the kitchen calls the order by.</param>
/// <param name="Round">1 for the original order, 2, 3 ... for each later append.</param>
/// <param name="TimeText">when the round was fired, already formatted for the ticket.</param>
/// <param name="Server">who sent it.</param>
/// <param name="OrderNumber">the human-readable number a printed bill already carries.</param>
/// <param name="Lines">only the lines being fired - a partial fire sends only those.</param>
[EditionFeature(Feature.KitchenTickets)]
public sealed record KitchenTicketOrder(
    FoodServiceOrderType? OrderType,
    string TableNumber,
    string TokenNumber,
    int Round,
    string TimeText,
    string Server,
    string OrderNumber,
    IReadOnlyList<KitchenTicketLine> Lines);
