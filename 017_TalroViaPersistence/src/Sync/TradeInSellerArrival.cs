/*
 * Applies incoming trade_in_seller rows on the receiving device. Each row is decoded into
 * customer, supplier, link and user uids plus a seller snapshot, and the call throws unless the
 * snapshot names the same customer. A RowStamp is read from the row's own device, clock, boot
 * session, monotonic and confidence columns. It is bound straight into the customer SQL and
 * wrapped as a SecurityRowStamp through RowClock for the supplier and link writers, so new rows
 * carry the sending device's timing instead of the local clock. Customer, supplier and link are
 * ensured in that order, each skipped when already held. A link that disagrees with the held links
 * becomes a deduplicated incident.
 */
using TalroVia.Application.Parties;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Search;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// How a <c>trade_in_seller</c> delta is applied on the arriving branch.
/// </summary>
/// <remarks>
/// <para>
/// The row brings the customer it names, the supplier a trade-in is paid against, and the two-way link
/// between them. Each is key-checked first, so a device that already holds them inserts nothing, and a
/// link that diverges is recorded as an incident.
/// </para>
/// </remarks>
[EditionFeature(Feature.TradeInSellers)]
internal static class TradeInSellerArrival
{
    /// <summary>
    /// Rows of other tables are ignored. The first malformed row throws, and rows before it have
    /// already been written through the same connection.
    /// </summary>
    internal static void Apply(
        DatastoreConnection connection,
        IIdGenerator? ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        IReadOnlyList<DocumentRow> rows)
    {
        foreach (var row in rows)
        {
            if (row.Table != DocumentTable.TradeInSeller)
            {
                continue;
            }

            // Uid throws unless the column is a 16-byte blob, so a row missing any of these four
            // keys is rejected outright.
            Guid customerUid = Uid(row, "customer_uid");
            Guid supplierUid = Uid(row, "supplier_uid");
            Guid linkUid = Uid(row, "link_uid");
            Guid userUid = Uid(row, "user_uid");
            // A missing or non-text seller_json reaches TryRead as an empty string rather than
            // failing here.
            SellerSnapshot? seller = SellerSnapshot.TryRead(Text(row, "seller_json"));
            if (seller is null || seller.CustomerUid != customerUid)
            {
                throw new InvalidOperationException(
                    "A trade_in_seller row does not describe the customer it names, so it is applied to "
                    + "nobody (ADR-0164 D11b).");
            }

            // The stamp and its timestamps are made once per row, so the supplier and link rows
            // written for it share the same DocumentTimestamps.
            var at = RowStamp.Of(row);
            var stamp = at.Stamp();
            DocumentTimestamps timestamps = stamp.Take();
            // The link goes last, after both parties it joins have been ensured.
            MakeCustomer(connection, seller, at);
            MakeSupplier(connection, supplierUid, seller, stamp, timestamps);
            MakeLink(
                connection, ids, detectedAtUtc, peerDeviceOrdinal,
                customerUid, supplierUid, linkUid, userUid, stamp, timestamps);
        }
    }

    /// <summary>
    /// Inserts the customer a trade-in names when it is not held here yet. <c>code</c> is unique, so a code
    /// another customer already holds is left null; and <c>cnic</c> travels only when it is well formed. A
    /// customer already held only has an empty <c>cnic</c> filled in.
    /// </summary>
    private static void MakeCustomer(
        DatastoreConnection connection, SellerSnapshot seller, RowStamp at)
    {
        // The mapper turns a NULL cnic into an empty string, so a null result here can only mean
        // no customer row with this uid exists.
        string? heldCnic = CatalogRead.One(
            connection,
            "SELECT cnic FROM customer WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, seller.CustomerUid),
            statement => SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty);
        if (heldCnic is not null)
        {
            // An existing customer only ever gains a cnic: a held cnic is never overwritten, and a
            // malformed incoming one is ignored.
            if (heldCnic.Length == 0
                && seller.Cnic.Length > 0
                && CustomerIdentifiers.IsWellFormedNationalId(seller.Cnic))
            {
                // The empty-or-null cnic guard keeps the update from replacing a cnic that was set
                // after the read above.
                const string Sql = "UPDATE customer SET cnic = ?2 WHERE uid = ?1 AND IFNULL(cnic, '') = '';";
                SecurityRowStamp.Execute(connection, Sql, statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, seller.CustomerUid);
                    SQLitePCL.raw.sqlite3_bind_text(statement, 2, CustomerIdentifiers.NormaliseNationalId(seller.Cnic));
                });
            }

            return;
        }

        // An empty incoming code is never looked up; a non-empty one counts as taken when any
        // customer here already holds it.
        bool codeTaken = seller.Code.Length > 0 && CatalogRead.Count(
            connection,
            "SELECT count(*) FROM customer WHERE code = ?1;",
            statement => SQLitePCL.raw.sqlite3_bind_text(statement, 1, seller.Code)) > 0;
        // A malformed cnic does not reject the row; the customer is inserted with an empty cnic
        // instead.
        string cnic = seller.Cnic.Length > 0 && CustomerIdentifiers.IsWellFormedNationalId(seller.Cnic)
            ? CustomerIdentifiers.NormaliseNationalId(seller.Cnic)
            : string.Empty;
        // Parameters ?11 to ?16 are the six stamp columns, filled in order by RowStamp.Bind
        // starting at 11; the other unbound columns take the literals written here.
        const string InsertSql = @"INSERT INTO customer (
  uid, code, name, name_urdu, email, cnic, ntn, group_uid, price_list_uid, note,
  is_credit_blocked, is_walk_in, status, search_terms,
  credit_limit_e4, credit_period_days, credit_breach_policy,
  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, NULL, NULL, '', 0, 0, ?8, ?9, ?10, 0, NULL, ?11, ?12, ?13, ?14, ?15, ?16);";
        SecurityRowStamp.Execute(connection, InsertSql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, seller.CustomerUid);
            // For example, a seller code already held by another local customer is stored as NULL,
            // so the unique code column is not violated.
            if (seller.Code.Length == 0 | codeTaken)
            {
                SQLitePCL.raw.sqlite3_bind_null(statement, 2);
            }
            else
            {
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, seller.Code);
            }

            SQLitePCL.raw.sqlite3_bind_text(statement, 3, seller.Name);
            SQLitePCL.raw.sqlite3_bind_text(statement, 4, seller.NameUrdu);
            SQLitePCL.raw.sqlite3_bind_text(statement, 5, seller.Email);
            SQLitePCL.raw.sqlite3_bind_text(statement, 6, cnic);
            SQLitePCL.raw.sqlite3_bind_text(statement, 7, seller.Ntn);
            SQLitePCL.raw.sqlite3_bind_int(statement, 8, 1);
            // Search terms join the non-empty name, Urdu name, code and email after normalising,
            // dropping any that fold to nothing. The code is included even when the column above
            // was bound NULL.
            SQLitePCL.raw.sqlite3_bind_text(statement, 9, string.Join(
                ' ',
                new[] { seller.Name, seller.NameUrdu, seller.Code, seller.Email }
                    .Where(field => field.Length > 0)
                    .Select(SearchNormaliser.Normalise)
                    .Where(folded => folded.Length > 0)));
            SQLitePCL.raw.sqlite3_bind_int64(statement, 10, -2L);
            at.Bind(statement, 11);
        });

        // Phones are inserted only for a newly created customer. Entries with no typed number, and
        // repeats of a canonical number already written, are skipped.
        var inserted = new HashSet<string>();
        foreach (SellerSnapshotPhone phone in seller.Phones)
        {
            if (phone.Typed.Length == 0 || !inserted.Add(phone.Canonical))
            {
                continue;
            }

            // The phone uid is derived from the customer uid and canonical number rather than
            // minted, so no id generator is needed.
            Guid uid = CustomerSellerIdentity.PhoneUidOf(seller.CustomerUid, phone.Canonical, false);
            const string Sql = @"INSERT INTO customer_phone (
  uid, customer_uid, typed, canonical, is_primary,
  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);";
            SecurityRowStamp.Execute(connection, Sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, seller.CustomerUid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 3, phone.Typed);
                SQLitePCL.raw.sqlite3_bind_text(statement, 4, phone.Canonical);
                SQLitePCL.raw.sqlite3_bind_int(statement, 5, phone.IsPrimary ? 1 : 0);
                at.Bind(statement, 6);
            });
        }
    }

    /// <summary>Inserts the supplier a trade-in is paid against, taking it with its phone book.</summary>
    private static void MakeSupplier(
        DatastoreConnection connection,
        Guid supplierUid,
        SellerSnapshot seller,
        SecurityRowStamp stamp,
        DocumentTimestamps timestamps)
    {
        // A supplier already held is left untouched, phones included.
        const string ExistsSql = "SELECT count(*) FROM supplier WHERE uid = ?1;";
        if (CatalogRead.Count(connection, ExistsSql, statement => SecurityRowStamp.BindUid(statement, 1, supplierUid)) > 0)
        {
            return;
        }

        // The supplier is derived from the seller's own fields. Its phones are stripped before
        // InsertRows, which is given NoIds, and are written below with derived uids.
        global::TalroVia.Domain.Procurement.Supplier derived = CustomerSellerIdentity.SupplierFor(
            supplierUid, seller.Name, seller.NameUrdu, seller.PrimaryPhoneTyped, seller.Email, seller.Ntn);
        global::TalroVia.Domain.Procurement.Supplier withoutPhones = derived with
        {
            Phones = [],
        };
        foreach (var insert in SqliteSupplierStore.InsertRows(withoutPhones, stamp, timestamps, new NoIds()))
        {
            FinalisationTransaction.Write(connection, insert);
        }

        foreach (global::TalroVia.Domain.Procurement.SupplierPhone phone in derived.Phones)
        {
            // Only phones with a typed number are written. These rows carry no stamp columns,
            // unlike customer_phone.
            if (phone.Typed.Length == 0)
            {
                continue;
            }

            Guid uid = CustomerSellerIdentity.PhoneUidOf(supplierUid, phone.Canonical, true);
            const string Sql = "INSERT INTO supplier_phone (uid, supplier_uid, number, canonical, is_primary) "
                + "VALUES (?1, ?2, ?3, ?4, ?5);";
            SecurityRowStamp.Execute(connection, Sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, supplierUid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 3, phone.Typed);
                SQLitePCL.raw.sqlite3_bind_text(statement, 4, phone.Canonical);
                SQLitePCL.raw.sqlite3_bind_int(statement, 5, phone.IsPrimary ? 1 : 0);
            });
        }
    }

    /// <summary>Inserts the two-way link when nothing here already joins either name.</summary>
    private static void MakeLink(
        DatastoreConnection connection,
        IIdGenerator? ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        Guid customerUid,
        Guid supplierUid,
        Guid linkUid,
        Guid userUid,
        SecurityRowStamp stamp,
        DocumentTimestamps timestamps)
    {
        // Only the first link row for each side is considered.
        Guid? linkedSupplier = FirstUid(
            connection, "SELECT supplier_uid FROM party_link WHERE customer_uid = ?1;", customerUid);
        Guid? linkedCustomer = FirstUid(
            connection, "SELECT customer_uid FROM party_link WHERE supplier_uid = ?1;", supplierUid);
        // Neither party is linked here yet, so the carried link is inserted with its own uid and
        // user.
        if (linkedSupplier is null && linkedCustomer is null)
        {
            var link = new global::TalroVia.Application.Parties.PartyLink(linkUid, customerUid, supplierUid);
            FinalisationTransaction.Write(
                connection, SqlitePartyLinkStore.InsertRow(link, userUid, stamp, timestamps));
            return;
        }

        // The held links already join exactly these two parties, so there is nothing to do.
        if (linkedSupplier == supplierUid && linkedCustomer == customerUid)
        {
            return;
        }

        // Without an id generator no incident log can be built, so the held links stand and
        // nothing is recorded.
        if (ids is null)
        {
            return;
        }

        // A divergence: the existing links stand where they are, and the incident names it so it is never
        // silent.
        var incidents = new SqliteSyncIncidentLog(connection, ids);
        // Deduplicated by reason, peer and customer. For example, a customer linked here to one
        // supplier while the row names another records one SellerLinkConflict, however often that
        // peer resends it.
        if (!incidents.AlreadyRecorded(SyncIncidentReason.SellerLinkConflict, peerDeviceOrdinal, customerUid))
        {
            incidents.Record(new SyncIncident(
                SyncIncidentKind.ImpossibleStateDisclosed,
                SyncIncidentReason.SellerLinkConflict,
                peerDeviceOrdinal,
                customerUid,
                detectedAtUtc));
        }
    }

    /// <summary>
    /// Returns the first uid read by the query, or null when it finds no row.
    /// </summary>
    private static Guid? FirstUid(DatastoreConnection connection, string sql, Guid key)
    {
        IReadOnlyList<Guid> rows = CatalogRead.Many(
            connection,
            sql,
            statement => SecurityRowStamp.BindUid(statement, 1, key),
            statement => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)));
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// The 16 bytes are read in big-endian order; anything else, including an absent column,
    /// throws.
    /// </summary>
    private static Guid Uid(DocumentRow row, string column)
    {
        if (row.Field(column) is { Kind: DocumentValueKind.Blob, Bytes.Length: 16 } value)
        {
            return new Guid(value.Bytes.Span, bigEndian: true);
        }

        throw new InvalidOperationException(
            FormattableString.Invariant($"A trade_in_seller row carries no readable {column} (ADR-0164 D11b)."));
    }

    /// <summary>
    /// An absent or non-text column reads as an empty string; this never throws.
    /// </summary>
    private static string Text(DocumentRow row, string column)
        => row.Field(column) is { Kind: DocumentValueKind.Text } value ? value.Text ?? string.Empty : string.Empty;

    /// <summary>
    /// Unlike Text, a missing or non-numeric column throws, so every stamp field is required.
    /// </summary>
    private static long Number(DocumentRow row, string column)
    {
        if (row.Field(column) is { Kind: DocumentValueKind.Number } value)
        {
            return value.Number;
        }

        throw new InvalidOperationException(
            FormattableString.Invariant($"A trade_in_seller row carries no {column} (ADR-0164 D11b)."));
    }

    /// <summary>One stamp for the rows a trade-in creates, anchored to the carried one.</summary>
    private sealed record RowStamp(
        int DeviceOrdinal, long OccurredAt, long SystemClock, byte[] Session, long MonoTicks, int Confidence)
    {
        /// <summary>
        /// Device ordinal and time confidence are stored as numbers and narrowed to int here.
        /// </summary>
        internal static RowStamp Of(DocumentRow row)
        {
            int deviceOrdinal = (int)Number(row, "device_ordinal");
            long occurredAt = Number(row, "occurred_at_utc");
            long systemClock = Number(row, "sys_clock_utc");
            // The boot session must be a 16-byte blob, the same rule Uid applies to keys.
            if (row.Field("boot_session_id") is not { Kind: DocumentValueKind.Blob, Bytes.Length: 16 } session)
            {
                throw new InvalidOperationException(
                    "A trade_in_seller row carries no readable boot_session_id (ADR-0164 D11b).");
            }

            return new RowStamp(
                deviceOrdinal, occurredAt, systemClock, session.Bytes.ToArray(),
                Number(row, "mono_ticks"), (int)Number(row, "time_confidence"));
        }

        /// <summary>
        /// The confidence is served through a delegate that returns the carried value, so the
        /// SecurityRowStamp reports the sender's confidence, not a local one.
        /// </summary>
        internal SecurityRowStamp Stamp()
            => new(
                new RowClock(this),
                () => (TimeConfidence)Confidence,
                DeviceOrdinal);

        /// <summary>
        /// Binds six consecutive parameters in column order: device, occurred, system clock,
        /// session, monotonic ticks, confidence. The customer insert starts at 11, customer_phone
        /// at 6.
        /// </summary>
        internal void Bind(global::SQLitePCL.sqlite3_stmt statement, int firstIndex)
        {
            SQLitePCL.raw.sqlite3_bind_int(statement, firstIndex, DeviceOrdinal);
            SQLitePCL.raw.sqlite3_bind_int64(statement, firstIndex + 1, OccurredAt);
            SQLitePCL.raw.sqlite3_bind_int64(statement, firstIndex + 2, SystemClock);
            SQLitePCL.raw.sqlite3_bind_blob(statement, firstIndex + 3, Session);
            SQLitePCL.raw.sqlite3_bind_int64(statement, firstIndex + 4, MonoTicks);
            SQLitePCL.raw.sqlite3_bind_int(statement, firstIndex + 5, Confidence);
        }
    }

    /// <summary>Supplier phones take derived uids; the generator is never asked.</summary>
    private sealed class NoIds : IIdGenerator
    {
        /// <summary>
        /// Any request for a minted id throws, which rejects the write instead of giving a supplier
        /// row a fresh uid.
        /// </summary>
        public Guid NewId() => throw new InvalidOperationException(
            "A seller's supplier phones take derived uids, never minted ones (ADR-0164 D11b).");
    }

    /// <summary>The clock a trade-in's rows carry, anchored to the row that brought it.</summary>
    private sealed class RowClock : IClock
    {
        /// <summary>
        /// Stored clock values are microseconds. Monotonic ticks are scaled by TicksPerMicrosecond,
        /// so 1500 microseconds become 15000 TimeSpan ticks.
        /// </summary>
        public RowClock(RowStamp at)
        {
            SystemUtc = SecurityRowStamp.FromMicroseconds(at.SystemClock);
            Effective = SecurityRowStamp.FromMicroseconds(at.OccurredAt);
            Monotonic = new MonotonicReading(
                BootSessionId.FromBytes(at.Session), TimeSpan.FromTicks(at.MonoTicks * TimeSpan.TicksPerMicrosecond));
        }

        /// <summary>
        /// All three readings are fixed at construction, so every read returns the row's values,
        /// never the current time.
        /// </summary>
        public DateTimeOffset SystemUtc { get; }

        public DateTimeOffset Effective { get; }

        public MonotonicReading Monotonic { get; }
    }
}
