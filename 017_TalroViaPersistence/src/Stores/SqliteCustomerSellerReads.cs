/*
 * Returns the uids of suppliers whose customer_seller flag is 1, decoded from their stored blobs
 * and gathered into a set inside one writer read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Parties;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

// SqliteCustomerSellerReads — which supplier accounts sell to customers. One scan of the
// customer_seller flags.
public sealed class SqliteCustomerSellerReads : ICustomerSellerReads
{
    private readonly DatastoreWriter writer;

    public SqliteCustomerSellerReads(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// A supplier with any other flag value, NULL included, is left out, and no matches give an
    /// empty set.
    /// </summary>
    public IReadOnlySet<Guid> SupplierUids() =>
        writer.Read(connection => CatalogRead.Many(
            connection, "SELECT uid FROM supplier WHERE customer_seller = 1;", null,
            statement => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0))).ToHashSet());
}
