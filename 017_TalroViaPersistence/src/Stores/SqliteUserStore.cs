/*
 * Persists sign-in users in app_user and reads them back through ReadUser, with column indexes
 * fixed by Columns. Add and Update share BindUser for parameters 1 to 21. Parameter 22 is the last
 * sign-in, and 23 to 28 are the stamp from SecurityRowStamp. Update leaves last_login_at_utc
 * alone, and RecordLogin changes only that column, so profile edits and sign-ins do not overwrite
 * each other. IsLastActiveAdministrator counts active administrators who can sign in, so a caller
 * can check before removing one.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The people who can sign in, in <c>app_user</c>. An administrator is a row like any other with
/// <c>is_administrator</c> set. The last sign-in is kept in <c>last_login_at_utc</c>, which the
/// branch network does not carry.
/// </summary>
public sealed class SqliteUserStore : IUserStore
{
    /// <summary>The column order fixes the indexes <see cref="ReadUser"/> reads.</summary>
    private const string Columns =
        "uid, username, display_username, full_name, display_name, employee_code, phone, email, language_tag, notes, " +
        "is_administrator, status, branch_uid, starts_on, ends_on, pin_default, has_app_access, job_title, " +
        "is_salesperson, commission_rate_bp, commission_flat_e4, last_login_at_utc";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteUserStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// The argument is compared to the stored normalised username, so callers must normalise first.
    /// LIMIT 1 returns at most one row.
    /// </summary>
    public User? FindByUsername(string normalisedUsername)
    {
        ArgumentNullException.ThrowIfNull(normalisedUsername);
        return writer.Read(connection => CatalogRead.One(
            connection,
            "SELECT " + Columns + " FROM app_user WHERE username = ?1 LIMIT 1;",
            statement => raw.sqlite3_bind_text(statement, 1, normalisedUsername),
            ReadUser));
    }

    /// <summary>
    /// A missing uid gives the nullable result of CatalogRead.One.
    /// </summary>
    public User? Find(Guid uid) =>
        writer.Read(connection => CatalogRead.One(
            connection,
            "SELECT " + Columns + " FROM app_user WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            ReadUser));

    public void Add(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Taken before submission, so the row is dated by the call rather than by the queued write.
        var timestamps = stamp.Take();
        writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO app_user (
              uid, username, display_username, full_name, display_name, employee_code, phone, email, language_tag, notes,
              is_administrator, status, branch_uid, starts_on, ends_on, pin_default, has_app_access, job_title,
              is_salesperson, commission_rate_bp, commission_flat_e4, last_login_at_utc,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22,
                    ?23, ?24, ?25, ?26, ?27, ?28);
            """,
            statement =>
            {
                BindUser(statement, user);
                // Only Add writes the last sign-in from the object. Later changes go through
                // RecordLogin.
                SecurityRowStamp.BindNullableInstant(statement, 22, user.LastLoginAtEffectiveUtc);
                stamp.BindDeviceAndTime(statement, 23, timestamps);
            })).GetAwaiter().GetResult();
    }

    public void Update(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var timestamps = stamp.Take();
        // An unknown uid matches no row. Nothing here checks the row count, so no error is raised.
        writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            """
            UPDATE app_user
            SET username = ?2, display_username = ?3, full_name = ?4, display_name = ?5, employee_code = ?6, phone = ?7,
                email = ?8, language_tag = ?9, notes = ?10, is_administrator = ?11, status = ?12, branch_uid = ?13,
                starts_on = ?14, ends_on = ?15, pin_default = ?16, has_app_access = ?17, job_title = ?18,
                is_salesperson = ?19, commission_rate_bp = ?20, commission_flat_e4 = ?21,
                device_ordinal = ?23, occurred_at_utc = ?24, sys_clock_utc = ?25, boot_session_id = ?26,
                mono_ticks = ?27, time_confidence = ?28
            WHERE uid = ?1;
            """,
            statement =>
            {
                BindUser(statement, user);
                // Slot 22 exists because ?23 to ?28 are used. It is bound NULL, but SET never
                // names last_login_at_utc, so the stored sign-in time is kept.
                raw.sqlite3_bind_null(statement, 22);
                stamp.BindDeviceAndTime(statement, 23, timestamps);
            })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes only the sign-in time, in microseconds from ToMicroseconds. The stamp columns are
    /// left as they were.
    /// </summary>
    public void RecordLogin(Guid uid, DateTimeOffset effectiveUtc) =>
        writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            "UPDATE app_user SET last_login_at_utc = ?2 WHERE uid = ?1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_int64(statement, 2, SecurityRowStamp.ToMicroseconds(effectiveUtc));
            })).GetAwaiter().GetResult();

    /// <summary>
    /// True when <paramref name="uid"/> is an active administrator who can sign in and no other
    /// such administrator is left.
    /// </summary>
    public bool IsLastActiveAdministrator(Guid uid) =>
        writer.Read(connection => CatalogRead.Count(
            connection,
            """
            SELECT (SELECT count(*) FROM app_user
                    WHERE uid = ?1 AND is_administrator = 1 AND status = ?2 AND coalesce(has_app_access, 1) = 1)
               AND (SELECT count(*) FROM app_user
                    WHERE uid <> ?1 AND is_administrator = 1 AND status = ?2 AND coalesce(has_app_access, 1) = 1) = 0;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_int(statement, 2, (int)UserStatus.Active);
            }) == 1);

    /// <summary>
    /// Ordered by the normalised username.
    /// </summary>
    public IReadOnlyList<User> List() =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT " + Columns + " FROM app_user ORDER BY username;",
            ReadUser));

    /// <summary>Binds parameters 1 to 21: the uid and the user's own values, in <see cref="Columns"/> order.</summary>
    private static void BindUser(sqlite3_stmt statement, User user)
    {
        // The parameter numbers match the column positions in Columns, so BindUser serves both the
        // INSERT and the UPDATE.
        SecurityRowStamp.BindUid(statement, 1, user.Uid);
        raw.sqlite3_bind_text(statement, 2, user.Username.Normalised);
        raw.sqlite3_bind_text(statement, 3, user.Username.Display);
        raw.sqlite3_bind_text(statement, 4, user.FullName);
        raw.sqlite3_bind_text(statement, 5, user.DisplayName);
        raw.sqlite3_bind_text(statement, 6, user.EmployeeCode);
        raw.sqlite3_bind_text(statement, 7, user.Phone);
        raw.sqlite3_bind_text(statement, 8, user.Email);
        raw.sqlite3_bind_text(statement, 9, user.LanguageTag);
        raw.sqlite3_bind_text(statement, 10, user.Notes);
        raw.sqlite3_bind_int(statement, 11, user.IsAdministrator ? 1 : 0);
        raw.sqlite3_bind_int(statement, 12, (int)user.Status);
        // The branch uid is always bound through BindUid, including a Guid.Empty branch.
        SecurityRowStamp.BindUid(statement, 13, user.BranchUid);
        BindNullable(statement, 14, user.StartsOn);
        BindNullable(statement, 15, user.EndsOn);
        raw.sqlite3_bind_int(statement, 16, user.PinAsDefault ? 1 : 0);
        raw.sqlite3_bind_int(statement, 17, user.HasAppAccess ? 1 : 0);
        raw.sqlite3_bind_text(statement, 18, user.JobTitle);
        raw.sqlite3_bind_int(statement, 19, user.IsSalesperson ? 1 : 0);
        // Rate and flat commission bind NULL when absent, so a salesperson can hold either, both
        // or neither.
        BindNullable(statement, 20, user.CommissionRateBp);
        if (user.CommissionFlatE4 is { } flat)
        {
            raw.sqlite3_bind_int64(statement, 21, flat);
        }
        else
        {
            raw.sqlite3_bind_null(statement, 21);
        }
    }

    /// <summary>
    /// For int fields such as StartsOn, EndsOn and CommissionRateBp. NULL stands for no value.
    /// </summary>
    private static void BindNullable(sqlite3_stmt statement, int index, int? value)
    {
        if (value is { } present)
        {
            raw.sqlite3_bind_int(statement, index, present);
        }
        else
        {
            raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <summary>
    /// The ?? fallback turns a null result into an empty string, so NULL text columns read as
    /// empty.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    private static User ReadUser(sqlite3_stmt statement)
    {
        // The display name falls back to the normalised name when the stored display name is
        // empty.
        var normalised = Text(statement, 1);
        var display = Text(statement, 2);
        return new User
        {
            Uid = CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
            Username = Username.Restore(normalised, display.Length == 0 ? normalised : display),
            FullName = Text(statement, 3),
            DisplayName = Text(statement, 4),
            EmployeeCode = Text(statement, 5),
            Phone = Text(statement, 6),
            Email = Text(statement, 7),
            LanguageTag = Text(statement, 8),
            Notes = Text(statement, 9),
            IsAdministrator = raw.sqlite3_column_int(statement, 10) == 1,
            Status = (UserStatus)raw.sqlite3_column_int(statement, 11),
            BranchUid = CatalogRead.NullableUid(statement, 12) ?? Guid.Empty,
            StartsOn = SecurityRowStamp.ReadNullableInt(statement, 13),
            EndsOn = SecurityRowStamp.ReadNullableInt(statement, 14),
            PinAsDefault = raw.sqlite3_column_int(statement, 15) == 1,
            // A row from before app access was kept (NULL) can sign in, as every user could then.
            HasAppAccess = raw.sqlite3_column_type(statement, 16) == raw.SQLITE_NULL || raw.sqlite3_column_int(statement, 16) == 1,
            JobTitle = Text(statement, 17),
            IsSalesperson = raw.sqlite3_column_int(statement, 18) == 1,
            CommissionRateBp = SecurityRowStamp.ReadNullableInt(statement, 19),
            CommissionFlatE4 = raw.sqlite3_column_type(statement, 20) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, 20),
            LastLoginAtEffectiveUtc = SecurityRowStamp.ReadNullableInstant(statement, 21),
        };
    }
}
