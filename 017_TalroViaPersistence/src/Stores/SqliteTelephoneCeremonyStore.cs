/*
 * Keeps telephone challenges and telephone grants in two SQLite tables, with reads going through
 * writer.Read and writes through writer.Submit, whose task each write blocks on. A challenge row
 * moves from state 1 (open) to state 2 when a grant closes it, or to state 3 when a newer ceremony
 * of the same purpose replaces it or its wrong attempts reach the cap. Open, RecordWrongAttempt
 * and Grant change challenge rows, while Grant, Supersede and the two grant reads work on
 * telephone_grant. Open and Grant each run inside one BEGIN IMMEDIATE transaction. Times are
 * stored as round-trip UTC text and GUIDs as text.
 */
using System.Globalization;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The durable seats of the telephone ceremonies.
///
/// <para>
/// The telephone challenge and the telephone grant live in the governance database, read and written through
/// <see cref="DatastoreWriter"/>.
/// </para>
///
/// <para>
/// What the store guarantees: one open ceremony per purpose, attempts counted in the seat and the seat burning at
/// the cap, the grant's newest-first read, a trial granted only once, and the supersede that fixes which token a
/// grant belongs to.
/// </para>
/// </summary>
[EditionFeature(Feature.TelephoneActivation)]
public sealed class SqliteTelephoneCeremonyStore : ITelephoneChallengeStore, ITelephoneGrantStore
{
    private readonly DatastoreWriter writer;

    public SqliteTelephoneCeremonyStore(DatastoreWriter writer)
    {
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <summary>
    /// Returns the open challenge of the given purpose, or null when none is open. Only the first
    /// matching row is read, and Open closes earlier open rows before it inserts a new one.
    /// </summary>
    public TelephoneChallengeRecord? ReadOpen(TelephoneChallengePurpose purpose)
        => writer.Read(connection =>
        {
            const string Sql = """
                SELECT ceremony_uid, device_id, challenge, issued_at_utc, wrong_attempts
                FROM telephone_challenge WHERE purpose = ?1 AND state = 1;
                """;
            var statement = SqliteCall.PrepareForRead(connection.Handle, Sql);
            try
            {
                // The purpose is bound as its integer value, the same form Open writes.
                raw.sqlite3_bind_int(statement, 1, (int)purpose);
                return SqliteCall.Step(statement, connection.Handle)
                    ? new TelephoneChallengeRecord(
                        Guid.Parse(Text(statement, 0)),
                        purpose,
                        Guid.Parse(Text(statement, 1)),
                        Text(statement, 2),
                        DateTimeOffset.Parse(Text(statement, 3), CultureInfo.InvariantCulture),
                        raw.sqlite3_column_int(statement, 4))
                    : null;
            }
            finally
            {
                // Finalizing in the finally block releases the statement even when a Guid or date
                // parse throws.
                raw.sqlite3_finalize(statement);
            }
        });

    public void Open(TelephoneChallengeRecord challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        writer.Submit(connection =>
        {
            // Taking the write lock first means the close and the insert commit together. If the
            // insert fails, the rollback leaves the earlier open ceremony untouched.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Whatever ceremony of this purpose was open is now abandoned - a fresh ceremony is the
                // abandonment.
                Run(connection, """
                    UPDATE telephone_challenge SET state = 3, closed_at_utc = ?2 WHERE purpose = ?1 AND state = 1;
                    """, statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, (int)challenge.Purpose);
                    // The replaced ceremony's closing time is the new challenge's issue time.
                    raw.sqlite3_bind_text(statement, 2, Utc(challenge.IssuedAt));
                });
                Run(connection, """
                    INSERT INTO telephone_challenge (ceremony_uid, purpose, device_id, challenge, issued_at_utc, wrong_attempts, state)
                    VALUES (?1, ?2, ?3, ?4, ?5, 0, 1);
                    """, statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, challenge.CeremonyUid.ToString());
                    raw.sqlite3_bind_int(statement, 2, (int)challenge.Purpose);
                    raw.sqlite3_bind_text(statement, 3, challenge.DeviceId.ToString());
                    raw.sqlite3_bind_text(statement, 4, challenge.Challenge);
                    raw.sqlite3_bind_text(statement, 5, Utc(challenge.IssuedAt));
                });
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // The rollback runs before the rethrow, so the caller sees the original failure
                // and no half-written ceremony.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    public int RecordWrongAttempt(Guid ceremonyUid, int burnAt, DateTimeOffset at)
        => writer.Submit(connection =>
        {
            // SET expressions read the pre-update wrong_attempts, so wrong_attempts + 1 is the new
            // count in every clause. With burnAt 3 and 2 prior misses, the count becomes 3, 3 >= 3
            // sets state 3 with a closing time, and 3 is returned. With 0 prior misses, the count
            // becomes 1 and the row stays open with closed_at_utc NULL.
            const string Sql = """
                UPDATE telephone_challenge
                SET wrong_attempts = wrong_attempts + 1,
                    state = CASE WHEN wrong_attempts + 1 >= ?2 THEN 3 ELSE 1 END,
                    closed_at_utc = CASE WHEN wrong_attempts + 1 >= ?2 THEN ?3 ELSE NULL END
                WHERE ceremony_uid = ?1 AND state = 1
                RETURNING wrong_attempts;
                """;
            var statement = SqliteCall.PrepareForRead(connection.Handle, Sql);
            try
            {
                raw.sqlite3_bind_text(statement, 1, ceremonyUid.ToString());
                raw.sqlite3_bind_int(statement, 2, burnAt);
                raw.sqlite3_bind_text(statement, 3, Utc(at));
                // No row comes back for an unknown uid or a ceremony that is no longer in state 1.
                // Returning burnAt then gives the caller the same answer as a seat that has just
                // burnt.
                var attempts = SqliteCall.Step(statement, connection.Handle)
                    ? raw.sqlite3_column_int(statement, 0)
                    : burnAt; // a seat that is no longer open reads as burnt
                // Draining any further rows lets the statement run to completion before it is
                // finalized.
                while (SqliteCall.Step(statement, connection.Handle))
                {
                }
                return attempts;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }).GetAwaiter().GetResult();

    public TelephoneGrant? ReadLive()
        => writer.Read(connection =>
        {
            // The reader asks for the newest live grant rather than trusting a cached pointer.
            const string Sql = """
                SELECT ceremony_uid, kind, granted_at_utc, ends_at_utc, token_id_at_grant
                FROM telephone_grant
                WHERE superseded_by_token_id IS NULL
                ORDER BY granted_at_utc DESC, kind DESC
                LIMIT 1;
                """;
            var statement = SqliteCall.PrepareForRead(connection.Handle, Sql);
            try
            {
                if (!SqliteCall.Step(statement, connection.Handle))
                {
                    return null;
                }
                // SupersededByTokenId is always null here because the query selects only
                // unsuperseded rows. Ends and the token id become null where the column is NULL.
                return new TelephoneGrant(
                    Guid.Parse(Text(statement, 0)),
                    (TelephoneGrantKind)raw.sqlite3_column_int(statement, 1),
                    DateTimeOffset.Parse(Text(statement, 2), CultureInfo.InvariantCulture),
                    raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                        ? null : DateTimeOffset.Parse(Text(statement, 3), CultureInfo.InvariantCulture),
                    raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL
                        ? null : Guid.Parse(Text(statement, 4)),
                    null);
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });

    /// <summary>
    /// This count is taken outside any transaction, so it can change before a grant is made. Grant
    /// repeats the same check under its write lock.
    /// </summary>
    public bool TrialEverGranted()
        => writer.Read(connection => SqliteCall.ScalarInteger(
            connection.Handle, "SELECT count(*) FROM telephone_grant WHERE kind = 1;") > 0);

    public TelephoneGrant GrantTrial(Guid ceremonyUid, DateTimeOffset at)
    {
        // A trial ends TrialLength after the grant time and carries no token. The record is
        // returned only after Grant has committed it, and it is not returned if Grant throws.
        var grant = new TelephoneGrant(
            CeremonyUid: ceremonyUid,
            Kind: TelephoneGrantKind.Trial,
            GrantedAt: at,
            Ends: at + TelephoneGrant.TrialLength,
            TokenIdAtGrant: null,
            SupersededByTokenId: null);
        Grant(grant, TelephoneChallengePurpose.Trial);
        return grant;
    }

    public TelephoneGrant GrantActivation(Guid ceremonyUid, Guid? tokenIdAtGrant, DateTimeOffset at)
    {
        // An activation has no end, and a null token id is stored as NULL.
        var grant = new TelephoneGrant(
            CeremonyUid: ceremonyUid,
            Kind: TelephoneGrantKind.Activation,
            GrantedAt: at,
            Ends: null,
            TokenIdAtGrant: tokenIdAtGrant,
            SupersededByTokenId: null);
        Grant(grant, TelephoneChallengePurpose.Activation);
        return grant;
    }

    /// <summary>
    /// The relicense's pointer-write - an ordinary UPDATE that marks the ceremony's live grant as superseded
    /// by the new token.
    /// </summary>
    public void Supersede(Guid ceremonyUid, Guid tokenId, DateTimeOffset at)
        => writer.Submit(connection =>
        {
            // Only rows not yet superseded match, so a later call with another token leaves the
            // first supersede in place. A ceremony with no live grant changes nothing and raises
            // no error.
            Run(connection, """
                UPDATE telephone_grant SET superseded_by_token_id = ?2, superseded_at_utc = ?3 WHERE ceremony_uid = ?1 AND superseded_by_token_id IS NULL;
                """, statement =>
            {
                raw.sqlite3_bind_text(statement, 1, ceremonyUid.ToString());
                raw.sqlite3_bind_text(statement, 2, tokenId.ToString());
                raw.sqlite3_bind_text(statement, 3, Utc(at));
            });
        }).GetAwaiter().GetResult();

    /// <summary>
    /// The verified grant - the close of the one ceremony and the seat of the grant it earned, in ONE
    /// transaction: a grant without its closed challenge, or a closed challenge without its grant, is
    /// never what this method leaves.
    ///
    /// <para>
    /// The count guard keeps a trial from ever being granted twice in this database.
    /// </para>
    /// </summary>
    private void Grant(TelephoneGrant grant, TelephoneChallengePurpose purpose)
        => writer.Submit(connection =>
        {
            // The immediate lock keeps another writer from slipping a trial in between the count
            // check and the insert.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                Run(connection, """
                    UPDATE telephone_challenge SET state = 2, closed_at_utc = ?2 WHERE ceremony_uid = ?1 AND purpose = ?3 AND state = 1;
                    """, statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, grant.CeremonyUid.ToString());
                    raw.sqlite3_bind_text(statement, 2, Utc(grant.GrantedAt));
                    raw.sqlite3_bind_int(statement, 3, (int)purpose);
                });
                // Exactly one open challenge with this uid and purpose must have closed. Zero
                // means it burnt, was abandoned, was already granted, or belongs to the other
                // purpose. Throwing here rolls back.
                if (raw.sqlite3_changes(connection.Handle) != 1)
                {
                    throw new InvalidOperationException("The telephone challenge is no longer open.");
                }
                // Kind 1 in the count is the trial kind, the same filter TrialEverGranted uses.
                if (grant.Kind is TelephoneGrantKind.Trial
                    && SqliteCall.ScalarInteger(connection.Handle,
                        "SELECT count(*) FROM telephone_grant WHERE kind = 1;") > 0)
                {
                    throw new InvalidOperationException("A phone trial has already been granted on this computer.");
                }
                Run(connection, """
                    INSERT INTO telephone_grant (ceremony_uid, kind, granted_at_utc, ends_at_utc, token_id_at_grant)
                    VALUES (?1, ?2, ?3, ?4, ?5);
                    """, statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, grant.CeremonyUid.ToString());
                    raw.sqlite3_bind_int(statement, 2, (int)grant.Kind);
                    raw.sqlite3_bind_text(statement, 3, Utc(grant.GrantedAt));
                    // Missing optional values are bound as SQL NULL rather than as empty text.
                    BindOptional(statement, 4, grant.Ends is { } at ? Utc(at) : null);
                    BindOptional(statement, 5, grant.TokenIdAtGrant?.ToString());
                });
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();

    private static void BindOptional(sqlite3_stmt statement, int index, string? value)
    {
        if (value is null)
        {
            raw.sqlite3_bind_null(statement, index);
            return;
        }
        raw.sqlite3_bind_text(statement, index, value);
    }

    /// <summary>
    /// Runs a statement that returns no rows. Anything other than SQLITE_DONE after one step,
    /// whether an error or a returned row, becomes a failure built from the connection's error
    /// code.
    /// </summary>
    private static void Run(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            if (raw.sqlite3_step(statement) != raw.SQLITE_DONE)
            {
                throw SqliteCall.Failure(raw.sqlite3_errcode(connection.Handle), connection.Handle,
                    "telephone ceremony write");
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static string Text(sqlite3_stmt statement, int column)
        => raw.sqlite3_column_text(statement, column).utf8_to_string();

    /// <summary>
    /// Converting to UTC before the "O" format gives every stored time the same offset and width,
    /// which the text ordering in ReadLive relies on.
    /// </summary>
    private static string Utc(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
