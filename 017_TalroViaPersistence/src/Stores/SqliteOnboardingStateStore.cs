/*
 * Persists onboarding progress in SQLite as one header row (id 0) with the resume step, completion
 * flag and completion instant, plus one row per answered step. Each mutating method takes a
 * device-and-time stamp on the calling thread, submits a closure to the DatastoreWriter, and
 * blocks on the returned task, so it returns only after the write has run or failed. RecordStep
 * and RecordCompletion wrap their statements in an explicit transaction. Read builds the header
 * first and attaches the step rows only when a header exists. WriteHeader and WriteStep are
 * upserts, so repeated calls overwrite rows rather than adding new ones.
 */
using System;
using System.Collections.Generic;
using SQLitePCL;
using TalroVia.Application.Onboarding;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite form of <see cref="IOnboardingStateStore"/>. It keeps one header row in <c>onboarding_state</c>
/// (id 0), which holds the step to resume at and whether onboarding is complete. It keeps one row per
/// answered step in <c>onboarding_step</c>.
///
/// <para>Every write goes through <see cref="DatastoreWriter"/>. Each write is stamped with the device
/// and with the time taken on the calling thread (<see cref="SecurityRowStamp"/>). A pending step has
/// no row.
/// </para>
/// </summary>
public sealed class SqliteOnboardingStateStore : IOnboardingStateStore
{
    /// <summary>
    /// Every read and write runs through this writer; Submit returns an awaitable that each
    /// mutating method blocks on.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the clock, confidence source and device ordinal; Take() captures the times
    /// for a write, and BindDeviceAndTime binds them into each statement.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteOnboardingStateStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public OnboardingProgress? Read() =>
        writer.Read(connection =>
        {
            // Step rows are only read when a header exists, so rows written by RecordAnswer alone
            // still read back as null.
            OnboardingProgress? header = ReadHeader(connection);
            // The `with` copy replaces the empty dictionary that ReadHeader builds with the stored
            // step rows.
            return header is null
                ? null
                : header with { Steps = ReadSteps(connection) };
        });

    /// <summary>
    /// Writes the header and the answered step together, so the resume point and the answer either
    /// both land or neither does. A Pending status is refused before anything is stamped or
    /// submitted.
    /// </summary>
    public void RecordStep(OnboardingStep answered, OnboardingStepStatus status, OnboardingStep resumeAt)
    {
        if (status == OnboardingStepStatus.Pending)
        {
            throw new ArgumentOutOfRangeException(
                nameof(status), status,
                "A pending step has no row: the absence of one is what pending is made of, so that "
                + "'nobody has reached this step' stays distinguishable from 'somebody looked at it and "
                + "moved on' (CFG-ONB-004).");
        }

        // Taken on the calling thread, before the write is submitted.
        DocumentTimestamps timestamps = stamp.Take();

        // One transaction: a crash between the header and the step row must not leave them
        // disagreeing.
        writer.Submit(connection =>
        {
            // IMMEDIATE takes SQLite's write lock at BEGIN rather than at the first write, so no
            // other writer can commit between the header upsert and the step upsert.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Passing false and null overwrites any earlier completion, so recording a step
                // after RecordCompletion leaves the header marked incomplete.
                WriteHeader(connection, resumeAt, isComplete: false, completedAt: null, timestamps);
                WriteStep(connection, answered, status, timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // The rollback runs before the rethrow, so the caller's GetResult sees the
                // original exception and nothing from either upsert remains.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Keeps the stored completion flag and instant; when no header exists yet, it creates one
    /// marked incomplete with no completion time.
    /// </summary>
    public void MoveTo(OnboardingStep resumeAt)
    {
        DocumentTimestamps timestamps = stamp.Take();

        writer.Submit(connection =>
        {
            // The header is read inside the submitted closure, on the connection that performs the
            // write, not on the caller's thread.
            OnboardingProgress? current = ReadHeader(connection);
            WriteHeader(
                connection,
                resumeAt,
                isComplete: current?.IsComplete ?? false,
                completedAt: current?.CompletedAtEffectiveUtc,
                timestamps);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes only the step row; the header and the resume point are left as they are.
    /// </summary>
    public void RecordAnswer(OnboardingStep answered, OnboardingStepStatus status)
    {
        if (status == OnboardingStepStatus.Pending)
        {
            throw new ArgumentOutOfRangeException(
                nameof(status), status,
                "A pending step has no row (migration 0014): the absence of one is what pending is made of.");
        }

        DocumentTimestamps timestamps = stamp.Take();

        // GetAwaiter().GetResult() blocks until the write finishes and rethrows a failure
        // unwrapped, not inside an AggregateException.
        writer.Submit(connection => WriteStep(connection, answered, status, timestamps))
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// The completion instant comes from the caller and is stored apart from the stamped write
    /// times; the resume step is kept, or set to OnboardingSteps.First when there is no header.
    /// </summary>
    public void RecordCompletion(DateTimeOffset completedAtEffectiveUtc)
    {
        DocumentTimestamps timestamps = stamp.Take();

        writer.Submit(connection =>
        {
            // The transaction keeps the header read and the rewrite together, so the preserved
            // resume step is the one that was read.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                OnboardingProgress? current = ReadHeader(connection);
                WriteHeader(
                    connection,
                    current?.ResumeAt ?? OnboardingSteps.First,
                    isComplete: true,
                    completedAt: completedAtEffectiveUtc,
                    timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns the header with an empty step map; the finally block finalizes the statement on
    /// every path, including a throw from Step.
    /// </summary>
    private static OnboardingProgress? ReadHeader(DatastoreConnection connection)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT current_step, is_complete, completed_at_utc FROM onboarding_state WHERE id = 0;");
        try
        {
            // No row means onboarding has never run. That case is reported as null, not as the
            // first step left incomplete.
            if (!SqliteCall.Step(statement, connection.Handle))
            {
                return null;
            }

            // Columns are read by position in SELECT order; any nonzero is_complete counts as
            // true, and the stored integer is cast to OnboardingStep without a range check.
            return new OnboardingProgress(
                (OnboardingStep)raw.sqlite3_column_int(statement, 0),
                IsComplete: raw.sqlite3_column_int(statement, 1) != 0,
                SecurityRowStamp.ReadNullableInstant(statement, 2),
                new Dictionary<OnboardingStep, OnboardingStepStatus>());
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// ON CONFLICT (step) in WriteStep keeps one row per step, so each indexer assignment here adds
    /// a distinct key.
    /// </summary>
    private static Dictionary<OnboardingStep, OnboardingStepStatus> ReadSteps(DatastoreConnection connection)
    {
        Dictionary<OnboardingStep, OnboardingStepStatus> steps = new();
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT step, status FROM onboarding_step ORDER BY step;");
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                steps[(OnboardingStep)raw.sqlite3_column_int(statement, 0)] =
                    (OnboardingStepStatus)raw.sqlite3_column_int(statement, 1);
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return steps;
    }

    private void WriteHeader(
        DatastoreConnection connection,
        OnboardingStep resumeAt,
        bool isComplete,
        DateTimeOffset? completedAt,
        DocumentTimestamps timestamps)
    {
        // Upsert on id 0: the first call inserts the header and later calls overwrite every
        // column. Parameters ?1 to ?3 are bound below, and the stamp fills ?4 to ?9.
        SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO onboarding_state (
              id, current_step, is_complete, completed_at_utc,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (0, ?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9)
            ON CONFLICT (id) DO UPDATE SET
              current_step = excluded.current_step,
              is_complete = excluded.is_complete,
              completed_at_utc = excluded.completed_at_utc,
              device_ordinal = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks,
              time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)resumeAt);
                raw.sqlite3_bind_int(statement, 2, isComplete ? 1 : 0);
                SecurityRowStamp.BindNullableInstant(statement, 3, completedAt);
                // Starting at 4, the stamp binds the six columns device_ordinal through
                // time_confidence, ending at ?9.
                stamp.BindDeviceAndTime(statement, firstIndex: 4, timestamps);
            });
    }

    private void WriteStep(
        DatastoreConnection connection,
        OnboardingStep step,
        OnboardingStepStatus status,
        DocumentTimestamps timestamps)
    {
        // Upsert keyed on step: answering a step again replaces its status and stamp rather than
        // adding a second row.
        SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO onboarding_step (
              step, status,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)
            ON CONFLICT (step) DO UPDATE SET
              status = excluded.status,
              device_ordinal = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks,
              time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)step);
                raw.sqlite3_bind_int(statement, 2, (int)status);
                // Here the stamp starts at 3 because the step row has no completion columns, so
                // its six values occupy ?3 to ?8.
                stamp.BindDeviceAndTime(statement, firstIndex: 3, timestamps);
            });
    }

}
