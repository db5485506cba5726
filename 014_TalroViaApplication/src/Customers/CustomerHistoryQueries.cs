using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>The sale facts one meeting is built from.</summary>
public sealed record CustomerSaleFacts(string FirstItem, int LineCount, Money OnAccount, bool Replaced, string CorrectsNumber);

/// <summary>The return facts one meeting is built from — the items that came back.</summary>
public sealed record CustomerReturnItems(string FirstItem, int LineCount);

/// <summary>The header of the history screen: who it is about, and which tabs make sense.</summary>
public sealed record CustomerHistoryHeader(
    Guid CustomerUid,
    string Name,
    string Aside,
    bool IsArchived,
    Guid? LinkedSupplierUid,
    CustomerHistoryTabs Tabs,
    bool OwnSalesOnly);

/// <summary>One page of a customer's history.</summary>
public sealed record CustomerHistoryQuery(
    Guid CustomerUid,
    DateOnly? From,
    DateOnly? To,
    string Text,
    int Offset,
    int Limit)
{
    /// <summary>How many meetings one page carries.</summary>
    public const int PageSize = 25;
}
