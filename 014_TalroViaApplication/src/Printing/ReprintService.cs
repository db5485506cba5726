using TalroVia.Application.Security;

namespace TalroVia.Application.Printing;

/// <summary>
/// Decides whether a reprint needs the excess authorisation as well as the ordinary one, runs
/// whichever guards apply, and reports what actually came to print.
///
/// <para>The excess question turns on how many reprints already exist: once the logged count reaches
/// the free allowance, every further copy wants <c>sales.reprint.excess</c>.</para>
/// </summary>
public sealed class ReprintService
{
    private readonly ReprintOperation reprint;
    private readonly ReprintExcessAuthorisation excess;
    private readonly IReprintLog log;
    private readonly int freeCopies;

    public ReprintService(
        ReprintOperation reprint, ReprintExcessAuthorisation excess, IReprintLog log, int freeCopies)
    {
        ArgumentNullException.ThrowIfNull(reprint);
        ArgumentNullException.ThrowIfNull(excess);
        ArgumentNullException.ThrowIfNull(log);

        this.reprint = reprint;
        this.excess = excess;
        this.log = log;
        this.freeCopies = freeCopies;
    }

    /// <summary>True when the next copy would exceed the free allowance and needs authorising.</summary>
    public bool RequiresExcessAuthorisation(Guid documentUid) => log.CountFor(documentUid) >= freeCopies;

    public async Task<ReprintResult> ReprintAsync(
        UserActor actor, ReprintRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The count is read here and again inside the reprint; a reprint logged in between can
        // make the two disagree.
        if (RequiresExcessAuthorisation(request.DocumentUid))
        {
            var auth = await excess.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
            // A refused excess authorisation stops the reprint entirely, so nothing is logged or
            // printed.
            if (auth.Verdict != GuardVerdict.Executed)
                return new ReprintResult(ReprintVerdict.ExcessAuthorisationRequired, null);
        }

        var outcome = await reprint.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
        // Any verdict other than Executed is reported as PermissionDenied, including a refusal
        // while locked.
        return outcome.Verdict == GuardVerdict.Executed
            ? new ReprintResult(ReprintVerdict.Reprinted, outcome.Result)
            : new ReprintResult(ReprintVerdict.PermissionDenied, null);
    }
}
