/*
 * Keeps suppliers and their phone numbers in SQLite. Reads load a supplier row and then attach its
 * phones with a second query on the same connection. Writes run through Write, which wraps the
 * work in BEGIN IMMEDIATE and COMMIT, rolls back on any exception, and blocks until the writer
 * finishes. Inserts and updates share Bind, which fills every column, including the folded search
 * terms and the device and time stamp. An update deletes and reinserts all of a supplier's phones.
 * InsertRows lets another caller add a supplier inside its own transaction.
 */
using TalroVia.Application.Procurement;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The supplier master in <c>supplier</c>, with each supplier's phone book in
/// <c>supplier_phone</c> (replaced wholesale on every write). <c>search_terms</c> holds the folded
/// names and numbers a search matches.
/// </summary>
[EditionFeature(Feature.SupplierManagement)]
public sealed class SqliteSupplierStore : ISupplierStore
{
    /// <summary>
    /// The order matches ReadRow's indexes 0–15. List writes the same list out in full.
    /// </summary>
    private const string Columns =
        "uid, code, name, name_urdu, company_name, contact_person, email, address, city, ntn, strn, " +
        "payment_terms_days, credit_limit_e4, note, status, customer_seller";

    /// <summary>
    /// Bind fills ?1–?17, and the stamp fills ?18–?23.
    /// </summary>
    private const string InsertSql = """
        INSERT INTO supplier (uid, code, name, name_urdu, company_name, contact_person, email, address, city, ntn, strn,
          payment_terms_days, credit_limit_e4, note, status, customer_seller, search_terms,
          device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23);
        """;

    /// <summary>
    /// It is numbered like InsertSql so one Bind serves both. The uid at ?1 is only in the WHERE.
    /// </summary>
    private const string UpdateSql = """
        UPDATE supplier SET code = ?2, name = ?3, name_urdu = ?4, company_name = ?5, contact_person = ?6, email = ?7,
          address = ?8, city = ?9, ntn = ?10, strn = ?11, payment_terms_days = ?12, credit_limit_e4 = ?13, note = ?14,
          status = ?15, customer_seller = ?16, search_terms = ?17,
          device_ordinal = ?18, occurred_at_utc = ?19, sys_clock_utc = ?20, boot_session_id = ?21, mono_ticks = ?22,
          time_confidence = ?23
        WHERE uid = ?1;
        """;

    private const string PhoneSql =
        "INSERT INTO supplier_phone (uid, supplier_uid, number, canonical, is_primary) VALUES (?1, ?2, ?3, ?4, ?5);";

    /// <summary>
    /// All reads and writes go through this writer.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the clock, the confidence source and the device ordinal, and shared by every
    /// write.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly IIdGenerator ids;

    /// <summary>
    /// Only the writer and the id generator are null-checked here.
    /// </summary>
    public SqliteSupplierStore(DatastoreWriter writer, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.ids = ids;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public Supplier? Find(Guid uid) => writer.Read(connection =>
    {
        // ReadRow leaves the phones empty; WithPhones fills them.
        var found = CatalogRead.One(connection, FormattableString.Invariant($"SELECT {Columns} FROM supplier WHERE uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow);
        // Returns null when no row has the uid.
        return found is null ? null : WithPhones(connection, found);
    });

    /// <inheritdoc />
    public IReadOnlyList<Supplier> List(SupplierQuery query)
    {
        // Lowercased in ASCII only, as lower() in SQL is, so a name typed exactly still matches.
        var term = new string((query.Term ?? string.Empty).Trim().Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
        // A limit of zero or less means no limit.
        var limit = query.Limit > 0 ? query.Limit : int.MaxValue;
        return writer.Read(connection =>
        {
            // ?1 = 1 includes archived suppliers; otherwise only Active ones are returned.
            // Customer-sellers appear only when ?3 is set and they are Active, even with archived
            // included. An empty ?4 matches everything; otherwise it is a substring test on the
            // search terms, name or code. For example, " ABC " searches for "abc".
            var rows = CatalogRead.Many(connection, """
                SELECT uid, code, name, name_urdu, company_name, contact_person, email, address, city, ntn, strn,
                       payment_terms_days, credit_limit_e4, note, status, customer_seller
                FROM supplier
                WHERE (?1 = 1 OR status = ?2)
                  AND (customer_seller = 0 OR customer_seller IS NULL OR (?3 = 1 AND status = ?2))
                  AND (?4 = '' OR instr(lower(coalesce(search_terms, '')), ?4) > 0 OR instr(lower(name), ?4) > 0
                       OR instr(lower(code), ?4) > 0)
                ORDER BY name COLLATE NOCASE, uid
                LIMIT ?5;
                """,
                statement =>
                {
                    sqlite3_bind_int(statement, 1, query.IncludeArchived ? 1 : 0);
                    sqlite3_bind_int(statement, 2, (int)SupplierStatus.Active);
                    sqlite3_bind_int(statement, 3, query.IncludeCustomerSellers ? 1 : 0);
                    sqlite3_bind_text(statement, 4, term);
                    sqlite3_bind_int64(statement, 5, limit);
                },
                ReadRow);
            // Each supplier costs one more phone query on this connection.
            return (IReadOnlyList<Supplier>)rows.Select(row => WithPhones(connection, row)).ToList();
        });
    }

    /// <inheritdoc />
    public void Add(Supplier supplier)
    {
        // One timestamp is taken before the write, so every row of this insert carries the same
        // stamp.
        ArgumentNullException.ThrowIfNull(supplier);
        var timestamps = stamp.Take();
        Write(connection =>
        {
            foreach (var row in InsertRows(supplier, stamp, timestamps, ids))
            {
                // The supplier row comes first, then its phones.
                FinalisationTransaction.Write(connection, row);
            }
        });
    }

    /// <inheritdoc />
    public void Update(Supplier supplier)
    {
        // The timestamp is taken before the transaction opens.
        ArgumentNullException.ThrowIfNull(supplier);
        var timestamps = stamp.Take();
        Write(connection =>
        {
            SecurityRowStamp.Execute(connection, UpdateSql, statement => Bind(statement, supplier, stamp, timestamps));
            // When no row has the uid, the throw makes Write roll back, so no phones are touched.
            if (sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No supplier {supplier.Uid} to update."));
            }

            // Phones are replaced wholesale, and each update mints new phone uids.
            SecurityRowStamp.Execute(connection, "DELETE FROM supplier_phone WHERE supplier_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, supplier.Uid));
            foreach (var row in PhoneRows(supplier, ids))
            {
                FinalisationTransaction.Write(connection, row);
            }
        });
    }

    /// <inheritdoc />
    public bool CodeIsTaken(string code, Guid excluding)
    {
        // A null code throws; a blank code is never taken.
        ArgumentNullException.ThrowIfNull(code);
        var wanted = code.Trim();
        if (wanted.Length == 0)
        {
            return false;
        }

        // Counts only Active suppliers other than the excluded uid, comparing the trimmed code
        // case-insensitively.
        return writer.Read(connection => CatalogRead.Count(connection,
            "SELECT count(*) FROM supplier WHERE code = ?1 COLLATE NOCASE AND uid <> ?2 AND status = ?3;",
            statement =>
            {
                sqlite3_bind_text(statement, 1, wanted);
                SecurityRowStamp.BindUid(statement, 2, excluding);
                sqlite3_bind_int(statement, 3, (int)SupplierStatus.Active);
            }) > 0);
    }

    /// <inheritdoc />
    public string EarlierBillWith(Guid supplierUid, string supplierBillNumber)
    {
        // A null number throws.
        ArgumentNullException.ThrowIfNull(supplierBillNumber);
        // Punctuation, spaces and case are ignored.
        var wanted = Normalised(supplierBillNumber);
        // A number with no letters or digits has nothing to compare.
        if (wanted.Length == 0)
        {
            return string.Empty;
        }

        // Looks through non-void bills with a number, oldest first, compares them in C# after
        // normalising, and returns the stored spelling of the first match. For example, "inv-042"
        // finds a stored "INV 042".
        return writer.Read(connection => CatalogRead.Many(connection,
            "SELECT supplier_bill_number FROM purchase_bill WHERE supplier_uid = ?1 AND coalesce(supplier_bill_number, '') <> '' AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = purchase_bill.uid) ORDER BY occurred_at_utc, uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, supplierUid),
            statement => sqlite3_column_text(statement, 0).utf8_to_string())
            .FirstOrDefault(number => Normalised(number) == wanted) ?? string.Empty);
    }

    /// <summary>
    /// The rows that record a new supplier and its phones, for a caller writing them inside its own
    /// transaction. Phone uids are minted from <paramref name="ids"/>.
    /// </summary>
    internal static IEnumerable<FinalisationRow> InsertRows(Supplier supplier, SecurityRowStamp stamp, DocumentTimestamps timestamps, IIdGenerator ids)
    {
        // As an iterator, these checks run only when the rows are first enumerated.
        ArgumentNullException.ThrowIfNull(supplier);
        ArgumentNullException.ThrowIfNull(stamp);
        ArgumentNullException.ThrowIfNull(ids);
        // The supplier row comes first, so the phone rows that name it follow it.
        yield return new FinalisationRow(InsertSql, statement => Bind(statement, supplier, stamp, timestamps));
        foreach (var row in PhoneRows(supplier, ids))
        {
            yield return row;
        }
    }

    /// <summary>
    /// Phones whose typed text is empty are skipped. Every enumeration mints fresh uids.
    /// </summary>
    private static IEnumerable<FinalisationRow> PhoneRows(Supplier supplier, IIdGenerator ids)
    {
        foreach (var phone in supplier.Phones.Where(phone => phone.Typed.Length > 0))
        {
            var uid = ids.NewId();
            yield return new FinalisationRow(PhoneSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, supplier.Uid);
                sqlite3_bind_text(statement, 3, phone.Typed);
                sqlite3_bind_text(statement, 4, phone.Canonical);
                sqlite3_bind_int(statement, 5, phone.IsPrimary ? 1 : 0);
            });
        }
    }

    /// <summary>
    /// Null strings are stored as ''. The same binding serves InsertSql and UpdateSql.
    /// </summary>
    private static void Bind(sqlite3_stmt statement, Supplier supplier, SecurityRowStamp stamp, DocumentTimestamps timestamps)
    {
        SecurityRowStamp.BindUid(statement, 1, supplier.Uid);
        sqlite3_bind_text(statement, 2, supplier.Code ?? string.Empty);
        sqlite3_bind_text(statement, 3, supplier.Name ?? string.Empty);
        sqlite3_bind_text(statement, 4, supplier.NameUrdu ?? string.Empty);
        sqlite3_bind_text(statement, 5, supplier.CompanyName ?? string.Empty);
        sqlite3_bind_text(statement, 6, supplier.ContactPerson ?? string.Empty);
        sqlite3_bind_text(statement, 7, supplier.Email ?? string.Empty);
        sqlite3_bind_text(statement, 8, supplier.Address ?? string.Empty);
        sqlite3_bind_text(statement, 9, supplier.City ?? string.Empty);
        sqlite3_bind_text(statement, 10, supplier.Ntn ?? string.Empty);
        sqlite3_bind_text(statement, 11, supplier.Strn ?? string.Empty);
        sqlite3_bind_int(statement, 12, supplier.PaymentTermsDays);
        sqlite3_bind_int64(statement, 13, supplier.CreditLimitScaledUnits);
        sqlite3_bind_text(statement, 14, supplier.Note ?? string.Empty);
        sqlite3_bind_int(statement, 15, (int)supplier.Status);
        sqlite3_bind_int(statement, 16, supplier.CustomerSeller ? 1 : 0);
        // The terms List searches with instr.
        sqlite3_bind_text(statement, 17, SupplierIdentifiers.SearchTermsFor(supplier));
        // Fills ?18 onward with the device ordinal and the time facts.
        stamp.BindDeviceAndTime(statement, 18, timestamps);
    }

    /// <summary>
    /// The work runs inside the writer's submission, and the caller blocks until it finishes.
    /// </summary>
    private void Write(Action<DatastoreConnection> work) => writer.Submit(connection =>
    {
        // IMMEDIATE takes the write lock before any statement runs.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            work(connection);
            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            // Any failure rolls back all the statements and rethrows.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }

        // The 0 only satisfies Submit's result type.
        return 0;
    }).GetAwaiter().GetResult();

    /// <summary>
    /// The primary phone comes first, then the rest by number.
    /// </summary>
    private static Supplier WithPhones(DatastoreConnection connection, Supplier supplier) => supplier with
    {
        Phones = CatalogRead.Many(connection,
            "SELECT number, canonical, is_primary FROM supplier_phone WHERE supplier_uid = ?1 ORDER BY is_primary DESC, number;",
            statement => SecurityRowStamp.BindUid(statement, 1, supplier.Uid),
            statement => new SupplierPhone(
                sqlite3_column_text(statement, 0).utf8_to_string(),
                sqlite3_column_text(statement, 1).utf8_to_string(),
                sqlite3_column_int(statement, 2) != 0)),
    };

    /// <summary>
    /// Index 0 is the uid blob; the phone list starts empty.
    /// </summary>
    private static Supplier ReadRow(sqlite3_stmt statement)
    {
        // A NULL column reads as ''.
        string Text(int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
        return new Supplier(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Text(1), Text(2), Text(3), Text(4), Text(5), [], Text(6), Text(7), Text(8), Text(9), Text(10),
            sqlite3_column_int(statement, 11),
            sqlite3_column_int64(statement, 12),
            Text(13),
            (SupplierStatus)sqlite3_column_int(statement, 14),
            sqlite3_column_int(statement, 15) != 0);
    }

    /// <summary>A bill number as compared: letters and digits only, case folded.</summary>
    private static string Normalised(string number) =>
        new(number.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
