/*
 * Holds one audit log entry as an immutable record, using byte arrays for the uids, ints for the
 * coded fields and longs for the clock readings. AuditRow pairs an entry with its sequence number
 * and row hash. It also exposes every entry field as an internal read-through property, so code
 * inside this assembly can read row.Action instead of row.Entry.Action.
 */
namespace TalroVia.Persistence.Audit;

public sealed record AuditEntry
{
    public required byte[] Uid { get; init; }
    public required int Category { get; init; }
    public required int Action { get; init; }
    public required int EntityType { get; init; }
    public byte[]? EntityUid { get; init; }
    public required byte[] ActorUid { get; init; }
    public byte[]? ApproverUid { get; init; }
    public byte[]? BeforeValue { get; init; }
    public byte[]? AfterValue { get; init; }
    /// <summary>
    /// When unset, Reason and AppVersion default to an empty string, not null. The optional
    /// byte-array members default to null.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    public required byte[] BranchUid { get; init; }
    public byte[]? RegisterUid { get; init; }
    public string AppVersion { get; init; } = string.Empty;
    public required int OnlineState { get; init; }
    public required int DeviceOrdinal { get; init; }
    public required long OccurredAtUtc { get; init; }
    public required long SysClockUtc { get; init; }
    public required byte[] BootSessionId { get; init; }
    public required long MonoTicks { get; init; }
    public required int TimeConfidence { get; init; }
}

public sealed record AuditRow(long Seq, byte[] RowHash, AuditEntry Entry)
{
    /// <summary>
    /// These properties forward to Entry and copy nothing. A with-expression that replaces Entry
    /// therefore changes every one of them.
    /// </summary>
    internal byte[] Uid => Entry.Uid;
    internal int Category => Entry.Category;
    internal int Action => Entry.Action;
    internal int EntityType => Entry.EntityType;
    internal byte[]? EntityUid => Entry.EntityUid;
    internal byte[] ActorUid => Entry.ActorUid;
    internal byte[]? ApproverUid => Entry.ApproverUid;
    internal byte[]? BeforeValue => Entry.BeforeValue;
    internal byte[]? AfterValue => Entry.AfterValue;
    internal string Reason => Entry.Reason;
    internal byte[] BranchUid => Entry.BranchUid;
    internal byte[]? RegisterUid => Entry.RegisterUid;
    internal string AppVersion => Entry.AppVersion;
    internal int OnlineState => Entry.OnlineState;
    internal int DeviceOrdinal => Entry.DeviceOrdinal;
    internal long OccurredAtUtc => Entry.OccurredAtUtc;
    internal long SysClockUtc => Entry.SysClockUtc;
    internal byte[] BootSessionId => Entry.BootSessionId;
    internal long MonoTicks => Entry.MonoTicks;
    internal int TimeConfidence => Entry.TimeConfidence;
}
