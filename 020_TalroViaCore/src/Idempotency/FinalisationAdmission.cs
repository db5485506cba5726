using TalroVia.Core.Sync;

namespace TalroVia.Core.Idempotency;

/// <summary>
/// The one decision a finalisation makes about the operation behind it: proceed, replay, or refuse.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Decide"/> is the one place that question is asked, and every finalisation funnels
/// through it rather than looking an operation up itself.
/// </para>
/// <list type="bullet">
/// <item><term>Open operation</term>
/// <description>The operation is open and not yet completed, so this delivery is the first and
/// the finalisation proceeds.</description>
/// </item>
/// <item><term>Completed operation</term>
/// <description>The finalisation already committed, and admission <i>replays the original
/// result</i> instead of running the finalisation again.</description>
/// </item>
/// <item><term>No operation</term>
/// <description>The operation was never opened, or its commit rolled back; there is nothing to
/// finalise and the delivery is refused.</description>
/// </item>
/// <item><term>Abandoned operation</term>
/// <description>An abandoned operation never runs; the delivery is refused.</description>
/// </item>
/// </list>
/// </remarks>
public abstract record FinalisationAdmission
{
    /// <summary>
    /// Private protected keeps the set of decisions closed to this assembly, so only the three
    /// outcomes declared here can exist.
    /// </summary>
    private protected FinalisationAdmission() { }

    /// <summary>
    /// The single place a finalisation turns a stored operation record into an admission decision.
    /// </summary>
    /// <remarks>
    /// A finalisation consults nothing else: whether to run, to replay, or to refuse is one
    /// question with one source.
    /// </remarks>
    /// <exception cref="InvalidOperationException"><paramref name="stored"/> is for a different operation than the one asked about.</exception>
    /// <exception cref="ArgumentException">An unspecified key was asked about, or the record's type contradicts its own disposition.</exception>
    public static FinalisationAdmission Decide(OperationKey key, OperationRecord? stored)
    {
        // An unspecified key is refused before the store's answer is looked at at all.
        if (!key.IsSpecified)
        {
            throw new ArgumentException(
                "A finalisation must be admitted against a specified operation key.",
                nameof(key));
        }

        // A record under any other key is a defect in the store rather than an answer to this
        // question, and must not be admitted, because admitting it would replay or continue a
        // different document.
        if (stored is not null && stored.Key != key)
        {
            // This is InvalidOperationException rather than ArgumentException, because it signals
            // a store fault rather than a bad caller argument.
            throw new InvalidOperationException(
                FormattableString.Invariant($"The operation store answered a lookup for key {key.Value} with the row for key {stored.Key.Value}; admitting it would replay another document's result against this operation (X-DUP-01)."));
        }

        // A record whose disposition and type disagree is not forced into any branch; it surfaces.
        return OperationRecord.Classify(stored) switch
        {
            // No row: the operation was never opened, or its commit rolled back with everything else.
            OperationDisposition.NeverStarted => new RefuseFinalisation(key, FinalisationRefusal.KeyNeverOpened),

            OperationDisposition.DidNotComplete when stored is OpenOperation open
                => new ProceedWithFinalisation(open),

            OperationDisposition.Completed when stored is CompletedOperation completed
                => new ReplayOriginalResult(completed),

            OperationDisposition.Abandoned
                => new RefuseFinalisation(key, FinalisationRefusal.KeyAbandoned),

            _ => throw new ArgumentException(
                "An operation record whose disposition and type disagree cannot be admitted.",
                nameof(stored)),
        };
    }
}

/// <summary>
/// The operation is live and not yet completed: this delivery is the first, and the finalisation may run.
/// </summary>
public sealed record ProceedWithFinalisation : FinalisationAdmission
{
    /// <summary>
    /// Internal so that only Decide can create a Proceed, and only with an OpenOperation whose key
    /// was checked.
    /// </summary>
    internal ProceedWithFinalisation(OpenOperation operation)
    {
        Operation = operation;
    }

    /// <summary>The open operation, so the finalisation can complete it in the same commit.</summary>
    public OpenOperation Operation { get; }
}

/// <summary>
/// The operation already committed its finalisation: this delivery replays the original result.
/// </summary>
public sealed record ReplayOriginalResult : FinalisationAdmission
{
    /// <summary>
    /// Internal so that a replay can only come from a CompletedOperation that went through Decide.
    /// </summary>
    internal ReplayOriginalResult(CompletedOperation original)
    {
        Original = original;
    }

    /// <summary>Everything a replay needs, including the original document identity.</summary>
    public CompletedOperation Original { get; }
}

/// <summary>
/// The operation will not run: it was never opened, or it was abandoned.
/// </summary>
public sealed record RefuseFinalisation : FinalisationAdmission
{
    /// <summary>
    /// Internal, so refusals come only out of Decide's two refusal branches.
    /// </summary>
    internal RefuseFinalisation(OperationKey key, FinalisationRefusal reason)
    {
        Key = key;
        Reason = reason;
    }

    /// <summary>The operation that may not proceed.</summary>
    public OperationKey Key { get; }

    /// <summary>Why.</summary>
    public FinalisationRefusal Reason { get; }
}
