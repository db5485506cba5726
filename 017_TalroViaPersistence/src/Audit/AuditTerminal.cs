namespace TalroVia.Persistence.Audit;

/// <summary>The part of the audit chain that never changes from one event to the next: which <c>TBL-BOOTSTRAP</c>
/// row this binary is, and which binary version is writing. Everything else read back from the bootstrap row goes
/// stale the moment an administrator edits it, so it is captured once at start-up — one place, so the live
/// <see cref="AuditWriterService"/> and the in-transaction writer the maintenance scope drives can never disagree.</summary>
/// <param name="DeviceOrdinal">This device's dense <c>device_ordinal</c> from <c>TBL-BOOTSTRAP</c> — the stable integer the audit chain and every <c>OwnerOrdinal</c> key on.</param>
/// <param name="AppVersion">The running binary's version, exactly as hashed into the chain.</param>
public sealed record AuditTerminal(int DeviceOrdinal, string AppVersion);
