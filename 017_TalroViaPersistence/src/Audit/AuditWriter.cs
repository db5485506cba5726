namespace TalroVia.Persistence.Audit;

/// <summary>
/// The units the audit rows share: every instant in <c>audit</c> and <c>audit_write_failure</c> is
/// stored as microseconds since the Unix epoch, taken from a millisecond reading.
/// </summary>
internal static class AuditWriter
{
    /// <summary>Multiplies a Unix-millisecond reading into the stored microseconds.</summary>
    internal const long MicrosecondsPerMillisecond = 1000L;
}
