using TalroVia.Application.Printing;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using System.Collections.Generic;
using System;

#if COMMERCIAL
namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;

/// <summary>
/// SQLite-backed category label-design assignments (Commercial sheet printing).
/// One assigned design per category.
/// </summary>
[EditionFeature(Feature.SheetPrinting)]
public sealed class SqliteLabelDesignAssignmentStore : ILabelDesignAssignmentStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteLabelDesignAssignmentStore(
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
            sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT category_uid, design_uid FROM label_design_assignment;");
            try
            {
                Dictionary<Guid, Guid> map = new();
                while (SqliteCall.Step(statement, connection.Handle))
                {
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

    public void Assign(Guid categoryUid, Guid designUid)
    {
        DocumentTimestamps timestamps = this.stamp.Take();
        this.writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO label_design_assignment (
              category_uid, design_uid,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)
            ON CONFLICT (category_uid) DO UPDATE SET
              design_uid = excluded.design_uid,
              device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, categoryUid);
                SecurityRowStamp.BindUid(statement, 2, designUid);
                this.stamp.BindDeviceAndTime(statement, 3, timestamps);
            }))
            .GetAwaiter().GetResult();
    }

    public void Clear(Guid categoryUid) =>
        this.writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            "DELETE FROM label_design_assignment WHERE category_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, categoryUid)))
            .GetAwaiter().GetResult();
}
#endif
