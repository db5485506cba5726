/*
 * Maps each product category to one label template in label_template_assignment. All loads every
 * pair into a dictionary, Assign upserts a category's row with fresh device and time stamps, and
 * Clear deletes it. Writes go through the DatastoreWriter's Submit and block until it finishes.
 */
using TalroVia.Application.Printing;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using System.Collections.Generic;
using System;

namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;

/// <summary>
/// SQLite-backed category label-template assignments.
/// One assigned template per category; assigning again rewrites the row.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public sealed class SqliteLabelTemplateAssignmentStore : ILabelTemplateAssignmentStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteLabelTemplateAssignmentStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public IReadOnlyDictionary<Guid, Guid> All() =>
        writer.Read(static connection =>
        {
            // The statement is finalized in the finally block, so it is released even when a step
            // throws.
            sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT category_uid, template_uid FROM label_template_assignment;");
            try
            {
                Dictionary<Guid, Guid> map = new();
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // The ON CONFLICT (category_uid) upsert in Assign needs category_uid to be
                    // unique, so each key appears once in the map.
                    map[Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))] =
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));
                }

                return (IReadOnlyDictionary<Guid, Guid>)map;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });

    public void Assign(Guid categoryUid, Guid templateUid)
    {
        // The stamp is taken before submitting, so the row's times mark the call.
        DocumentTimestamps timestamps = this.stamp.Take();
        // A second Assign for the same category replaces the template and every stamp column
        // instead of failing on the key.
        this.writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO label_template_assignment (
              category_uid, template_uid,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)
            ON CONFLICT (category_uid) DO UPDATE SET
              template_uid = excluded.template_uid,
              device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, categoryUid);
                SecurityRowStamp.BindUid(statement, 2, templateUid);
                // Fills parameters 3 to 8 in the order the column list names them.
                this.stamp.BindDeviceAndTime(statement, 3, timestamps);
            }))
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Clearing a category with no assignment deletes nothing and raises no error.
    /// </summary>
    public void Clear(Guid categoryUid) =>
        this.writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            "DELETE FROM label_template_assignment WHERE category_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, categoryUid)))
            .GetAwaiter().GetResult();
}
