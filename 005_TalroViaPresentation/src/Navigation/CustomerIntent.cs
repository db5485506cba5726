/*
 * Describes a request to open a customer-related view as a kind, the Guid it concerns and an
 * optional date range. The factories build each kind. Target maps the kind to the window that
 * hosts it, and account, details and history all share the customer list. Any kind outside the
 * five arms throws.
 */
using System;

namespace TalroVia.Presentation.Navigation;

public sealed record CustomerIntent(
    CustomerIntentKind Kind,
    Guid Uid,
    DateOnly? From = null,
    DateOnly? To = null)
{
    public static CustomerIntent Account(Guid customerUid) => new(CustomerIntentKind.OpenAccount, customerUid);
    public static CustomerIntent Details(Guid customerUid) => new(CustomerIntentKind.OpenDetails, customerUid);
    public static CustomerIntent History(Guid customerUid) => new(CustomerIntentKind.OpenHistory, customerUid);
    /// <summary>
    /// Here Uid holds a group's Guid, not a customer's.
    /// </summary>
    public static CustomerIntent Group(Guid groupUid) => new(CustomerIntentKind.OpenGroup, groupUid);
    /// <summary>
    /// Only this factory can set From and To. Any bound left out stays null, and the other
    /// factories leave both null.
    /// </summary>
    public static CustomerIntent Statement(Guid customerUid, DateOnly? from = null, DateOnly? to = null) =>
        new(CustomerIntentKind.OpenStatement, customerUid, from, to);

    /// <summary>Which window hosts the destination an intent opens.</summary>
    public NavigationDestination Target => Kind switch
    {
        CustomerIntentKind.OpenAccount => NavigationDestination.CustomerList,
        CustomerIntentKind.OpenDetails => NavigationDestination.CustomerList,
        CustomerIntentKind.OpenHistory => NavigationDestination.CustomerList,
        CustomerIntentKind.OpenGroup => NavigationDestination.CustomerGroups,
        CustomerIntentKind.OpenStatement => NavigationDestination.CustomerStatements,
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Not a customer intent."),
    };
}
