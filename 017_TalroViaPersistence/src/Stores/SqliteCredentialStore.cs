/*
 * Stores and reads user credentials through a DatastoreWriter. Find and the history and PIN
 * lookups use writer.Read, while Save, Retire and AppendPasswordHistory submit work and wait for
 * it. Save is an upsert on user and method that also revives a retired row, and Retire only marks
 * rows. ReadRow turns stored verifier text back into a CredentialVerifier, yielding null when it
 * cannot. PinSalt reads the branch salt first and asks BranchSecretAccess to create one only when
 * this computer reports itself as the branch server.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Security;
using TalroVia.Core.Time;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Each user's sign-in secrets in <c>user_credential</c> (one row per user and method, held as the
/// verifier text, with the raw verifier beside it so a PIN can be found by its verifier alone) and
/// the password history in <c>password_history</c>. Only verifiers are ever stored; a retired
/// credential stays, marked, so the count of what was taken away can be told.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteCredentialStore : ICredentialStore
{
    /// <summary>
    /// ReadRow reads these by position 0 to 7, so any statement it maps must select them in this
    /// order.
    /// </summary>
    internal const string Columns =
        "user_uid, method, verifier, must_change, expires_at_utc, version, pepper_id, set_at_utc";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// When null, the computer is never treated as the branch server, so PinSalt cannot create a
    /// salt.
    /// </summary>
    private readonly Func<bool>? isBranchServer;

    /// <param name="writer">The datastore.</param>
    /// <param name="clock">Stamps each write.</param>
    /// <param name="confidence">The clock's standing, stamped beside it.</param>
    /// <param name="deviceOrdinal">This computer.</param>
    /// <param name="isBranchServer">
    /// Whether this computer is its branch's server, where a branch's PIN salt comes into being
    /// (<see cref="BranchSecretAccess.CreatePinSalt"/>); a client only ever receives one by pairing.
    /// </param>
    public SqliteCredentialStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        Func<bool>? isBranchServer = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.isBranchServer = isBranchServer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public StoredCredential? Find(Guid userUid, CredentialMethod method) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM user_credential WHERE user_uid = ?1 AND method = ?2 AND is_retired = 0;"),
        statement =>
        {
            // Retired rows are excluded. A row whose verifier text does not decode comes back as
            // null, the same as no credential.
            SecurityRowStamp.BindUid(statement, 1, userUid);
            sqlite3_bind_int(statement, 2, (int)method);
        },
        ReadRow));

    /// <inheritdoc />
    public void Save(StoredCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // A second save for the same user and method overwrites the row in place and sets
            // is_retired back to 0, so saving reactivates a retired credential.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                INSERT INTO user_credential ({Columns}, verifier_value, is_retired,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 0, ?10, ?11, ?12, ?13, ?14, ?15)
                ON CONFLICT(user_uid, method) DO UPDATE SET verifier = excluded.verifier, must_change = excluded.must_change,
                  expires_at_utc = excluded.expires_at_utc, version = excluded.version, pepper_id = excluded.pepper_id,
                  set_at_utc = excluded.set_at_utc, verifier_value = excluded.verifier_value, is_retired = 0,
                  device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
                  boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, credential.UserUid);
                    sqlite3_bind_int(statement, 2, (int)credential.Method);
                    // The verifier is written twice: as encoded text at ?3, and as raw bytes at ?9
                    // in verifier_value, which is the column FindActiveUsersByPinVerifier matches
                    // on.
                    sqlite3_bind_text(statement, 3, CredentialVerifierText.Encode(credential.Verifier));
                    sqlite3_bind_int(statement, 4, credential.MustChange ? 1 : 0);
                    SecurityRowStamp.BindNullableInstant(statement, 5, credential.ExpiresAtEffectiveUtc);
                    sqlite3_bind_int64(statement, 6, credential.Version);
                    sqlite3_bind_blob(statement, 7, credential.PepperId.Span);
                    // A credential with no set time is stamped with the clock's current effective
                    // time.
                    SecurityRowStamp.BindNullableInstant(statement, 8, credential.SetAtEffectiveUtc ?? clock.Effective);
                    sqlite3_bind_blob(statement, 9, credential.Verifier.Value);
                    // Fills ?10 to ?15 with the device and time stamp; the literal 0 between ?9
                    // and ?10 is is_retired.
                    stamp.BindDeviceAndTime(statement, 10, timestamps);
                });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public int Retire(Guid userUid) => writer.Submit(connection =>
    {
        // Only active rows are marked, so the count returned is how many were live; retiring the
        // same user again returns 0.
        SecurityRowStamp.Execute(connection, "UPDATE user_credential SET is_retired = 1 WHERE user_uid = ?1 AND is_retired = 0;",
            statement => SecurityRowStamp.BindUid(statement, 1, userUid));
        return sqlite3_changes(connection.Handle);
    }).GetAwaiter().GetResult();

    /// <summary>The users whose active PIN has this verifier and whose account is itself active.</summary>
    public IReadOnlyList<Guid> FindActiveUsersByPinVerifier(ReadOnlySpan<byte> verifier)
    {
        // The span is copied to an array because a ReadOnlySpan cannot be captured by the lambda
        // passed to Read.
        var wanted = verifier.ToArray();
        return writer.Read(connection => CatalogRead.Many(connection, """
            SELECT DISTINCT c.user_uid FROM user_credential c JOIN app_user u ON u.uid = c.user_uid
            WHERE c.method = ?1 AND c.is_retired = 0 AND c.verifier_value = ?2 AND u.status = ?3
            ORDER BY c.user_uid;
            """,
            statement =>
            {
                // A user matches only through a live PIN row with this exact raw verifier and an
                // Active account. DISTINCT and the ordering return each user once, in uid order.
                sqlite3_bind_int(statement, 1, (int)CredentialMethod.Pin);
                sqlite3_bind_blob(statement, 2, wanted);
                sqlite3_bind_int(statement, 3, (int)UserStatus.Active);
            },
            statement => Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0))));
    }

    /// <summary>
    /// The branch's PIN salt. The branch's server creates it the first time it is asked for; any
    /// other computer that holds none is not granted one.
    /// </summary>
    public PinSaltOutcome PinSalt(Guid branchUid)
    {
        // A held salt of zero length counts as none.
        if (writer.Read(connection => BranchSecretAccess.ReadPinSalt(connection, branchUid)) is { Length: > 0 } held)
        {
            return new PinSaltOutcome(PinSaltVerdict.Available, held);
        }

        // Only a computer whose isBranchServer delegate returns true creates a salt; without the
        // delegate, or when it returns false, the answer is NotGranted. The read and the create
        // are separate datastore calls.
        return isBranchServer?.Invoke() == true
            ? new PinSaltOutcome(PinSaltVerdict.Available,
                writer.Submit(connection => BranchSecretAccess.CreatePinSalt(connection, branchUid)).GetAwaiter().GetResult())
            : PinSaltOutcome.NotGranted();
    }

    /// <inheritdoc />
    public IReadOnlyList<CredentialVerifier> ReadPasswordHistory(Guid userUid, int depth)
    {
        // A depth of zero or less returns nothing without reading.
        if (depth <= 0)
        {
            return [];
        }

        // Newest first, with rowid breaking ties between entries set at the same microsecond. Rows
        // whose text fails to decode are skipped, so fewer than depth verifiers may come back.
        return writer.Read(connection => CatalogRead.Many(connection,
            "SELECT verifier FROM password_history WHERE user_uid = ?1 ORDER BY set_at_utc DESC, rowid DESC LIMIT ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, userUid);
                sqlite3_bind_int(statement, 2, depth);
            },
            statement => CredentialVerifierText.TryDecode(sqlite3_column_text(statement, 0).utf8_to_string(), out var stored) ? stored : null)
            .OfType<CredentialVerifier>().ToList());
    }

    /// <summary>Adds the verifier to the user's password history and keeps only the newest <paramref name="depth"/>.</summary>
    public void AppendPasswordHistory(Guid userUid, CredentialVerifier verifier, int depth)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // One time is taken before queuing and used as the new entry's set_at_utc.
        var now = SecurityRowStamp.ToMicroseconds(clock.Effective);
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, "INSERT INTO password_history (user_uid, verifier, set_at_utc) VALUES (?1, ?2, ?3);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, userUid);
                    sqlite3_bind_text(statement, 2, CredentialVerifierText.Encode(verifier));
                    sqlite3_bind_int64(statement, 3, now);
                });
            // The trim runs in the same submitted work right after the insert and keeps the newest
            // depth rows, the new one included. For example, depth 3 with four rows removes the
            // oldest.
            SecurityRowStamp.Execute(connection, """
                DELETE FROM password_history WHERE user_uid = ?1 AND rowid NOT IN (
                  SELECT rowid FROM password_history WHERE user_uid = ?1 ORDER BY set_at_utc DESC, rowid DESC LIMIT ?2);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, userUid);
                    // Clamped because SQLite treats a negative LIMIT as no limit. A depth of 0 or
                    // less therefore deletes the user's whole history, including the new entry.
                    sqlite3_bind_int(statement, 2, Math.Max(0, depth));
                });
            return 0;
        }).GetAwaiter().GetResult();
    }

    internal static StoredCredential? ReadRow(sqlite3_stmt statement)
    {
        // Null when the text fails to decode or decodes to null, so callers see such a row as
        // absent.
        if (!CredentialVerifierText.TryDecode(sqlite3_column_text(statement, 2).utf8_to_string(), out var verifier) || verifier is null)
        {
            return null;
        }

        // Values follow the Columns order. A NULL expiry or set time becomes null, and a NULL
        // pepper id becomes empty memory.
        return new StoredCredential
        {
            UserUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Method = (CredentialMethod)sqlite3_column_int(statement, 1),
            Verifier = verifier,
            MustChange = sqlite3_column_int(statement, 3) != 0,
            ExpiresAtEffectiveUtc = SecurityRowStamp.ReadNullableInstant(statement, 4),
            Version = sqlite3_column_int64(statement, 5),
            PepperId = sqlite3_column_type(statement, 6) == SQLITE_NULL ? ReadOnlyMemory<byte>.Empty : sqlite3_column_blob(statement, 6).ToArray(),
            SetAtEffectiveUtc = SecurityRowStamp.ReadNullableInstant(statement, 7),
        };
    }
}
