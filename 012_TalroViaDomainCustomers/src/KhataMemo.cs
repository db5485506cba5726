using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Customers;

/// <summary>
/// One memo in a customer's khata: the grouping of the ledger rows a single document produced.
/// This type is a pure read-assembly; it carries no behaviour.
/// </summary>
/// <param name="Kind">The kind of movement this memo carries.</param>
/// <param name="State">Standing, voided, or corrected.</param>
/// <param name="DocumentUid">The document this memo is.</param>
/// <param name="DocumentNumber">The display document number.</param>
/// <param name="Detail">The one-line detail the memo is stamped with.</param>
/// <param name="Amount">The document's total.</param>
/// <param name="OccurredAtUtc">When the movement happened.</param>
/// <param name="Paid">Cash received against the document, if any.</param>
public sealed record KhataMemo(
    KhataMemoKind Kind,
    KhataMemoState State,
    Guid DocumentUid,
    string DocumentNumber,
    string Detail,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Money? Paid = null);
