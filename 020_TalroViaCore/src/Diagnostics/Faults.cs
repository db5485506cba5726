using System.Collections.Concurrent;

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// Where Core's background and absorbed failures end up, pointed at a log at a seam.
/// </summary>
/// <remarks>
/// <para>
/// <b>What was missing.</b> Core has background work that cannot let its caller see a failure, and it
/// had nowhere to send one to but a throwaway statement. So a fire-and-forget sync enqueue that threw
/// was dropped with no record — which is exactly how an unexplained support case becomes unreproducible.
/// </para>
/// <para>
/// <b>Why this is not an <see cref="ILog"/> parameter threaded through them.</b> Those call sites are
/// deliberately argument-free. Pointing a <i>sink</i> at them does not change what a sale charges, and
/// does not change whether a drain runs — it only changes whether a swallowed failure is also written
/// down. That is the whole claim, and it is why the seam is a sink rather than a constructor argument.
/// </para>
/// <para>
/// <b>No shape married in.</b> The sink receives the exception and the call site's name, nothing else —
/// no severity, no verdict, no category the producer would have to agree with. The app pipes it into its
/// own log.
/// </para>
/// </remarks>
public static class Faults
{
    /// <summary>Read via <see cref="System.Threading.Volatile"/>; set once at start-up, read on background threads.</summary>
    private static Action<Exception, string>? sink;

    /// <summary>
    /// The destination. Setting it twice is permitted, so a host that is rebuilt — notably the fake —
    /// can re-point the one static at its current observer.
    /// </summary>
    public static Action<Exception, string>? Sink
    {
        // A volatile read and write let a sink set on the start-up thread be seen by background
        // threads without a lock. A reader sees either the old sink or the new one.
        get => System.Threading.Volatile.Read(in sink);
        set => System.Threading.Volatile.Write(ref sink, value);
    }

    /// <summary>
    /// Reports a failure that the caller is about to absorb.
    /// </summary>
    /// <remarks>
    /// Deliberately swallows anything the sink itself throws. Swallowing a <b>domain
    /// verdict</b> is forbidden; this is not one, and letting a logging failure escape would turn a best-effort
    /// enqueue into a thrown domain call — which is precisely what the caller was absorbing. A caller
    /// who needs the verdict of a detached enqueue must route it themselves, not through this seam.
    /// </remarks>
    /// <param name="failure">The exception.</param>
    /// <param name="source">The call site, as an identifier, e.g. <c>"TrySyncService.TryEnqueueSale"</c>.</param>
    public static void Report(Exception failure, string source)
    {
        // Sink is read once by the null-conditional call, so a sink cleared on another thread
        // cannot cause a null dereference between the check and the call.
        try
        {
            // A null source is passed on as empty text, so the sink never receives null for it.
            Sink?.Invoke(failure, source ?? string.Empty);
        }
        catch (Exception)
        {
            // Deliberately empty. See the summary: a logging fault must not become the domain failure
            // this method exists to record.
        }
    }

    /// <remarks>
    /// Keyed on the caller, so one that fails every interval is reported once rather than filling the
    /// file. Bounded by the number of distinct callers, which is small and fixed in practice.
    /// </remarks>
    private static readonly ConcurrentDictionary<string, byte> reported =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Reports a failure, but only once per caller for the life of the process.
    /// </summary>
    /// <remarks>
    /// <b>Why this exists separately from <see cref="Report"/>.</b> A background timer that fails the
    /// same way every tick and is contracted to swallow both ends up writing the same line on every
    /// tick. Over an overnight run that is tens of thousands of lines with nothing distinguishing the
    /// first from the last, and the shutdown summary that was meant to show the run ended is pushed off
    /// the end of the same file. So each caller leaves one record, not one per tick.
    /// </remarks>
    /// <param name="failure">The exception.</param>
    /// <param name="source">The call site, as an identifier.</param>
    public static void ReportOnce(Exception failure, string source)
    {
        // TryAdd returns true for only one caller per key, even when calls run at once, so exactly
        // one of them reports. A null source shares the empty key.
        if (reported.TryAdd(source ?? string.Empty, 0))
        {
            // The same null-to-empty substitution is applied here, so the key and the reported
            // source match.
            Report(failure, source ?? string.Empty);
        }
    }
}
