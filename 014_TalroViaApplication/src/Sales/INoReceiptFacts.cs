using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// What the branch has already sold a person during the day, and which products have already
/// been sold and not returned.
/// </summary>
public interface INoReceiptFacts
{
    /// <summary>What this person has been sold on the business day given, and in how many
    /// transactions. Compared against the person's configured maximum for that day.</summary>
    (Money Total, int Transactions) DayOf(Guid userUid, DateOnly businessDay);

    /// <summary>
    /// How many of each product have been sold and not returned on this branch since a date.
    ///
    /// Counts, not booleans: a second sale of the same product is a second sale, which a
    /// yes-or-no reading would never let the cashier tell apart. <c>0</c> is the answer that
    /// lets the line be sold, so a fact that has no reading must be that.
    /// </summary>
    IReadOnlyDictionary<Guid, long> SoldNotReturned(
        IReadOnlyCollection<Guid> productUids,
        DateOnly fromDay);
}
