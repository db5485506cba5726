/*
 * Answers INoReceiptFacts queries by running NoReceiptRuleChecks inside the writer's Read. Day
 * totals use the configured currency, and both checks receive Guid.Empty as their last argument.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// The <see cref="INoReceiptFacts"/> read through a <see cref="DatastoreWriter"/>.
/// </summary>
public sealed class SqliteNoReceiptFacts(DatastoreWriter writer, Currency currency) : INoReceiptFacts
{
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public (Money Total, int Transactions) DayOf(Guid userUid, DateOnly businessDay) =>
        writer.Read(connection => NoReceiptRuleChecks.DayOf(connection, userUid, businessDay, currency, Guid.Empty));

    public IReadOnlyDictionary<Guid, long> SoldNotReturned(IReadOnlyCollection<Guid> productUids, DateOnly fromDay)
    {
        // A null product list fails here, before any read starts.
        ArgumentNullException.ThrowIfNull(productUids);
        return writer.Read(connection =>
            NoReceiptRuleChecks.SoldNotReturned(connection, productUids, fromDay, Guid.Empty));
    }
}
