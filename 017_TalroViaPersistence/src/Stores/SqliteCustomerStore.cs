/*
 * Keeps customers in SQLite behind ICustomerStore. Reads go through the writer's Read, and writes
 * go through Submit, with Save blocking until its transaction has run. Every read builds customers
 * from the shared Columns list with ReadRow, then WithContacts adds each customer's phones and
 * addresses with two more queries. Save upserts the customer row, then deletes and rewrites all
 * its phones and addresses inside one BEGIN IMMEDIATE transaction, stamping them with one
 * timestamp set taken before the work is queued. List matches against the folded search_terms that
 * Save writes, and against the canonical phone numbers.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Parties;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Search;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The customer book in <c>customer</c>, with each customer's phones (<c>customer_phone</c>) and
/// addresses (<c>customer_address</c>), replaced whole on every save. A credit limit is stored as
/// its scaled amount, or <see cref="CreditLimitStorage.Unlimited"/> / <see cref="CreditLimitStorage.Inherited"/>.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class SqliteCustomerStore : ICustomerStore
{
    /// <summary>
    /// Sixteen columns in a fixed order. ReadRow reads them by position (uid at 0 through
    /// credit_breach_policy at 15) and Save binds them as ?1 to ?16, so a column added here must be
    /// added at the same place in both.
    /// </summary>
    private const string Columns =
        "uid, code, name, name_urdu, email, cnic, ntn, group_uid, price_list_uid, note, is_credit_blocked, is_walk_in, " +
        "status, credit_limit_e4, credit_period_days, credit_breach_policy";

    /// <summary>
    /// Runs every read and queues every write this store makes.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used only by ReadRow, to turn stored scaled amounts back into Money.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Mints a fresh uid for each address row on every save; phones use a derived uid instead.
    /// </summary>
    private readonly IIdGenerator ids;
    /// <summary>
    /// Built once from the clock, the time confidence and the device ordinal. Save takes one
    /// timestamp set from it per call and binds that set on each stamped row it writes.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    /// <summary>
    /// The clock, confidence and device ordinal are not kept on their own; they only build the
    /// stamp.
    /// </summary>
    public SqliteCustomerStore(DatastoreWriter writer, Currency currency, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.currency = currency;
        this.ids = ids;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public Customer? Find(Guid uid) => writer.Read(connection => One(connection, "uid = ?1",
        statement => SecurityRowStamp.BindUid(statement, 1, uid)));

    /// <summary>The walk-in account, or null before it has been seeded.</summary>
    public Customer FindWalkIn() => writer.Read(connection => One(connection, "is_walk_in = 1", _ => { }))!;

    /// <inheritdoc />
    public IReadOnlyList<Customer> List(string term, bool includeArchived, int limit)
    {
        // The term is folded for search_terms and also read as a phone, so one box finds a
        // customer by name, code, email or number.
        var folded = SearchNormaliser.Normalise(term ?? string.Empty);
        var phone = CustomerIdentifiers.NormalisePhone(term);
        return writer.Read(connection =>
        {
            // When ?1 is 1, archived rows pass; otherwise only status ?2 (Active) does. An empty
            // ?3 matches every row. Otherwise a row matches on its folded terms, on its code
            // case-insensitively, or, when the term yields a phone, on any canonical phone
            // containing it. The walk-in account sorts first, and uid breaks ties between equal
            // names.
            var rows = CatalogRead.Many(connection, FormattableString.Invariant($"""
                SELECT {Columns} FROM customer c
                WHERE (?1 = 1 OR c.status = ?2)
                  AND (?3 = '' OR instr(coalesce(c.search_terms, ''), ?3) > 0 OR instr(lower(c.code), lower(?3)) > 0
                       OR (?4 <> '' AND EXISTS (SELECT 1 FROM customer_phone p WHERE p.customer_uid = c.uid AND instr(p.canonical, ?4) > 0)))
                ORDER BY c.is_walk_in DESC, c.name COLLATE NOCASE, c.uid
                LIMIT ?5;
                """),
                statement =>
                {
                    sqlite3_bind_int(statement, 1, includeArchived ? 1 : 0);
                    sqlite3_bind_int(statement, 2, (int)CustomerStatus.Active);
                    sqlite3_bind_text(statement, 3, folded);
                    sqlite3_bind_text(statement, 4, phone);
                    // A limit of zero or less binds long.MaxValue, which lists every match.
                    sqlite3_bind_int64(statement, 5, limit > 0 ? limit : long.MaxValue);
                },
                statement => ReadRow(statement));
            // Contacts are loaded per customer after the list query, so a list of n customers runs
            // 2n more queries.
            return (IReadOnlyList<Customer>)rows.Select(row => WithContacts(connection, row)).ToList();
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<DuplicateCandidate> Duplicates(IReadOnlyList<string> phones, string cnic, string ntn, string code, Guid excluding)
    {
        ArgumentNullException.ThrowIfNull(phones);
        // Phones that normalise to nothing are dropped and repeats are merged, so each distinct
        // number is queried once.
        var canonicalPhones = phones.Select(CustomerIdentifiers.NormalisePhone).Where(phone => phone.Length > 0).Distinct().ToList();
        var nationalId = CustomerIdentifiers.NormaliseNationalId(cnic);
        var taxNumber = CustomerIdentifiers.NormaliseNtn(ntn);
        // The code is only trimmed here; the query compares it case-insensitively.
        var ownCode = (code ?? string.Empty).Trim();
        return writer.Read(connection =>
        {
            var found = new List<DuplicateCandidate>();
            // Runs one duplicate query and records every match with its reason. The excluded uid
            // and the walk-in account are always left out, and binding the excluded uid at ?9
            // keeps it clear of the ?1 each caller binds.
            void Add(string where, Action<sqlite3_stmt> bind, DuplicateReason reason, string matched)
            {
                foreach (var customer in Many(connection, where + " AND uid <> ?9 AND is_walk_in = 0", statement =>
                {
                    bind(statement);
                    SecurityRowStamp.BindUid(statement, 9, excluding);
                }))
                {
                    // A customer matching on several grounds is listed once per ground, so sharing
                    // both a phone and a CNIC gives two candidates.
                    found.Add(new DuplicateCandidate(customer, reason, matched));
                }
            }

            foreach (var phone in canonicalPhones)
            {
                Add("uid IN (SELECT customer_uid FROM customer_phone WHERE canonical = ?1)", statement => sqlite3_bind_text(statement, 1, phone), DuplicateReason.Phone, phone);
            }

            // An identifier that normalises to empty is not looked up, so an empty value never
            // matches other customers' empty values.
            if (nationalId.Length > 0) Add("cnic = ?1", statement => sqlite3_bind_text(statement, 1, nationalId), DuplicateReason.Cnic, nationalId);
            if (taxNumber.Length > 0) Add("ntn = ?1", statement => sqlite3_bind_text(statement, 1, taxNumber), DuplicateReason.Ntn, taxNumber);
            if (ownCode.Length > 0) Add("code = ?1 COLLATE NOCASE", statement => sqlite3_bind_text(statement, 1, ownCode), DuplicateReason.Code, ownCode);
            return (IReadOnlyList<DuplicateCandidate>)found;
        });
    }

    /// <summary>Writes the customer (inserted or replaced by uid) with its phones and addresses, in one transaction.</summary>
    public void Save(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        // Taken before the work is queued, so the customer row and every phone row carry the same
        // timestamps however long the write waits.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes the write lock before the first statement, so the upsert and
            // the contact rewrite commit or roll back together.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Twenty-three parameters: the sixteen columns, search_terms at ?17, and the six
                // stamp columns from ?18. On an existing uid, every column but uid is overwritten.
                SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                    INSERT INTO customer ({Columns}, search_terms,
                      device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES ({string.Join(", ", Enumerable.Range(1, 23).Select(index => FormattableString.Invariant($"?{index}")))})
                    ON CONFLICT(uid) DO UPDATE SET code = excluded.code, name = excluded.name, name_urdu = excluded.name_urdu,
                      email = excluded.email, cnic = excluded.cnic, ntn = excluded.ntn, group_uid = excluded.group_uid,
                      price_list_uid = excluded.price_list_uid, note = excluded.note, is_credit_blocked = excluded.is_credit_blocked,
                      is_walk_in = excluded.is_walk_in, status = excluded.status, credit_limit_e4 = excluded.credit_limit_e4,
                      credit_period_days = excluded.credit_period_days, credit_breach_policy = excluded.credit_breach_policy,
                      search_terms = excluded.search_terms, device_ordinal = excluded.device_ordinal,
                      occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
                      boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                    """),
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, customer.Uid);
                        // An empty code is stored as NULL: the code is unique only among customers that have one.
                        if (string.IsNullOrEmpty(customer.Code)) sqlite3_bind_null(statement, 2);
                        else sqlite3_bind_text(statement, 2, customer.Code);
                        sqlite3_bind_text(statement, 3, customer.Name ?? string.Empty);
                        sqlite3_bind_text(statement, 4, customer.NameUrdu ?? string.Empty);
                        sqlite3_bind_text(statement, 5, customer.Email ?? string.Empty);
                        sqlite3_bind_text(statement, 6, customer.Cnic ?? string.Empty);
                        sqlite3_bind_text(statement, 7, customer.Ntn ?? string.Empty);
                        CatalogRead.BindNullableUid(statement, 8, customer.GroupUid);
                        CatalogRead.BindNullableUid(statement, 9, customer.PriceListUid);
                        sqlite3_bind_text(statement, 10, customer.Note ?? string.Empty);
                        sqlite3_bind_int(statement, 11, customer.IsCreditBlocked ? 1 : 0);
                        sqlite3_bind_int(statement, 12, customer.IsWalkIn ? 1 : 0);
                        sqlite3_bind_int(statement, 13, (int)customer.Status);
                        // Inherited wins over any amount; otherwise a set limit stores its scaled
                        // units and no limit stores Unlimited. ReadRow reads every negative value
                        // as no amount and Inherited as inherited, so both markers must stay
                        // negative and distinct for the round trip to hold.
                        sqlite3_bind_int64(statement, 14, customer.Credit.InheritsLimit ? CreditLimitStorage.Inherited
                            : customer.Credit.Limit is { } limit ? limit.ScaledUnits : CreditLimitStorage.Unlimited);
                        sqlite3_bind_int(statement, 15, customer.Credit.PeriodDays);
                        // A customer with no breach policy stores NULL, which ReadRow reads back
                        // as null.
                        if (customer.Credit.Policy is { } policy) sqlite3_bind_int(statement, 16, (int)policy);
                        else sqlite3_bind_null(statement, 16);
                        sqlite3_bind_text(statement, 17, SearchTermsOf(customer));
                        stamp.BindDeviceAndTime(statement, 18, timestamps);
                    });
                Action<sqlite3_stmt> own = statement => SecurityRowStamp.BindUid(statement, 1, customer.Uid);
                // Old phones and addresses are deleted first and the customer's current lists are
                // written in full, so a contact removed from the customer disappears here too.
                SecurityRowStamp.Execute(connection, "DELETE FROM customer_phone WHERE customer_uid = ?1;", own);
                SecurityRowStamp.Execute(connection, "DELETE FROM customer_address WHERE customer_uid = ?1;", own);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // The Typed check runs before seen.Add, so a blank phone is skipped without
                // reserving its canonical number. Of two phones with the same canonical form, only
                // the first is written.
                foreach (var phone in customer.Phones.Where(phone => phone.Typed.Length > 0 && seen.Add(phone.Canonical)))
                {
                    SecurityRowStamp.Execute(connection, """
                        INSERT INTO customer_phone (uid, customer_uid, typed, canonical, is_primary,
                          device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);
                        """,
                        statement =>
                        {
                            // The same derived uid the seller arrival writes, so a phone is one row on every computer.
                            SecurityRowStamp.BindUid(statement, 1, CustomerSellerIdentity.PhoneUidOf(customer.Uid, phone.Canonical, false));
                            SecurityRowStamp.BindUid(statement, 2, customer.Uid);
                            sqlite3_bind_text(statement, 3, phone.Typed);
                            sqlite3_bind_text(statement, 4, phone.Canonical);
                            sqlite3_bind_int(statement, 5, phone.IsPrimary ? 1 : 0);
                            stamp.BindDeviceAndTime(statement, 6, timestamps);
                        });
                }

                foreach (var address in customer.Addresses)
                {
                    // Each address gets a fresh uid on every save, so address uids change whenever
                    // the customer is saved again. Address rows carry no device or time stamp.
                    var uid = ids.NewId();
                    SecurityRowStamp.Execute(connection, """
                        INSERT INTO customer_address (uid, customer_uid, line, area, city, landmark, is_delivery) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
                        """,
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, uid);
                            SecurityRowStamp.BindUid(statement, 2, customer.Uid);
                            sqlite3_bind_text(statement, 3, address.Line ?? string.Empty);
                            sqlite3_bind_text(statement, 4, address.Area ?? string.Empty);
                            sqlite3_bind_text(statement, 5, address.City ?? string.Empty);
                            sqlite3_bind_text(statement, 6, address.Landmark ?? string.Empty);
                            sqlite3_bind_int(statement, 7, address.IsDelivery ? 1 : 0);
                        });
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // Any failure rolls the whole save back, and the exception reaches the caller
                // through GetResult.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            // Submit needs a result; this value is not used.
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>The folded name, Urdu name, code and email, space-separated, as a search matches them.</summary>
    private static string SearchTermsOf(Customer customer) => string.Join(' ',
        new[] { customer.Name, customer.NameUrdu, customer.Code, customer.Email }
            .Where(field => !string.IsNullOrEmpty(field))
            .Select(SearchNormaliser.Normalise)
            .Where(folded => folded.Length > 0));

    /// <summary>
    /// With several matches the lowest uid wins, since Many orders by uid; contacts are still
    /// loaded for every match before the first is taken.
    /// </summary>
    private Customer? One(DatastoreConnection connection, string where, Action<sqlite3_stmt> bind) =>
        Many(connection, where, bind).FirstOrDefault();

    /// <summary>
    /// The where fragment is pasted into the SQL as written, so callers pass fixed text and bind
    /// their values through placeholders.
    /// </summary>
    private List<Customer> Many(DatastoreConnection connection, string where, Action<sqlite3_stmt> bind)
    {
        var rows = CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {Columns} FROM customer WHERE {where} ORDER BY uid;"), bind, statement => ReadRow(statement));
        return rows.Select(row => WithContacts(connection, row)).ToList();
    }

    /// <summary>
    /// Returns a copy through the record's with, filling the empty contact lists ReadRow leaves.
    /// Phones come primary first, then by typed text; addresses come delivery first, then by uid.
    /// </summary>
    private static Customer WithContacts(DatastoreConnection connection, Customer customer)
    {
        Action<sqlite3_stmt> own = statement => SecurityRowStamp.BindUid(statement, 1, customer.Uid);
        return customer with
        {
            Phones = CatalogRead.Many(connection, "SELECT typed, canonical, is_primary FROM customer_phone WHERE customer_uid = ?1 ORDER BY is_primary DESC, typed;", own,
                statement => new CustomerPhone(sqlite3_column_text(statement, 0).utf8_to_string(), sqlite3_column_text(statement, 1).utf8_to_string(), sqlite3_column_int(statement, 2) != 0)),
            Addresses = CatalogRead.Many(connection, "SELECT line, area, city, landmark, is_delivery FROM customer_address WHERE customer_uid = ?1 ORDER BY is_delivery DESC, uid;", own,
                statement => new CustomerAddress(Text(statement, 0), Text(statement, 1), Text(statement, 2), Text(statement, 3), sqlite3_column_int(statement, 4) != 0)),
        };
    }

    /// <summary>
    /// Columns are read by their place in Columns. A stored limit of zero or more becomes Money;
    /// any negative value means no amount, and the Inherited value also sets the inherit flag.
    /// Column 10, the credit block, feeds both CreditTerms and the customer.
    /// </summary>
    private Customer ReadRow(sqlite3_stmt statement)
    {
        var stored = sqlite3_column_int64(statement, 13);
        var credit = new CreditTerms(
            stored >= 0 ? Money.FromScaledUnits(stored, currency) : null,
            sqlite3_column_int(statement, 14),
            sqlite3_column_type(statement, 15) == SQLITE_NULL ? null : (CreditBreachPolicy)sqlite3_column_int(statement, 15),
            sqlite3_column_int(statement, 10) != 0,
            stored == CreditLimitStorage.Inherited);
        return new Customer(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Text(statement, 1), Text(statement, 2), Text(statement, 3),
            [], [],
            Text(statement, 4), Text(statement, 5), Text(statement, 6),
            CatalogRead.NullableUid(statement, 7),
            CatalogRead.NullableUid(statement, 8),
            Text(statement, 9),
            sqlite3_column_int(statement, 10) != 0,
            sqlite3_column_int(statement, 11) != 0,
            credit,
            (CustomerStatus)sqlite3_column_int(statement, 12));
    }

    /// <summary>
    /// NULL reads as empty, so a code that Save stored as NULL comes back as an empty string.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
