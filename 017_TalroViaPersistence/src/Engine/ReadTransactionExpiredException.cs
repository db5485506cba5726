namespace TalroVia.Persistence.Engine;

/// <summary>
/// A read transaction was aborted for exceeding its deadline.
/// </summary>
/// <remarks>
/// <para>
/// Raised in place of the database's own <c>SQLITE_INTERRUPT</c>, which carries
/// no indication of <i>why</i> the statement stopped. Naming the cause matters
/// operationally: the deadline exists to bound WAL growth after an unclean
/// shutdown, and a caller retrying an interrupt as though the store were busy
/// would mask the one condition that makes that growth possible.
/// </para>
/// </remarks>
public sealed class ReadTransactionExpiredException : Exception
{
    /// <summary>Names the deadline that elapsed and preserves the interrupt that ended the statement.</summary>
    public ReadTransactionExpiredException(TimeSpan limit, Exception? innerException = null)
        : base(BuildMessage(limit), innerException) => Limit = limit;

    /// <summary>The deadline that was exceeded.</summary>
    public TimeSpan Limit { get; }

    /// <summary>
    /// Seconds are shown to at most three decimals, e.g. 30 s, or 1.5 s for 1500 ms.
    /// </summary>
    private static string BuildMessage(TimeSpan limit) =>
        FormattableString.Invariant(
            $"The read was aborted after exceeding its {limit.TotalSeconds:0.###} s limit. ")
            + "A read transaction holds a WAL read mark, and a mark held open stops the log "
            + "being checkpointed, so an unbounded read would grow the WAL and cost the counter "
            + "its NFR-PERF-009 startup budget after an unclean shutdown. Nothing was damaged "
            + "and no data was lost (ADR-0002 section 3).";
}
