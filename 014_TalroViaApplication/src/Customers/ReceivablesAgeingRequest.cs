using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// What the receivables report can ask for.
/// </summary>
[EditionFeature(Feature.CustomerKhata)]
public readonly record struct ReceivablesAgeingRequest(ReceivablesView View, string Search, int Offset, int PageSize, DateOnly Today,
    int UtcOffsetMinutes)
{
    /// <summary>Find one customer's khata rather than list the debtors — a page of its own.</summary>
    public Guid? CustomerUid { get; init; }

    /// <summary>Restrict the report to one customer group.</summary>
    public Guid? GroupUid { get; init; }

    /// <summary>Age one customer's khata as it stood at a fixed moment — see <see cref="ReceivablesAgeing.AsAtBoundMicroseconds"/>.</summary>
    public long? AsAtBoundMicroseconds { get; init; }

    /// <summary>How the breakdown is ordered — <see cref="ReceivablesSort.Debt"/> when absent. Only the list view honours it.</summary>
    public ReceivablesSort? Sort { get; init; }
}
