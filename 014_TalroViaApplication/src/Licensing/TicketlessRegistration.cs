using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Registration without a ticket, for a till that holds a live trial grant obtained by telephone.
/// It posts the business request to the licensing cloud with the ticket removed. It keeps asking
/// on a growing delay while the answer says to retry later. It stops on an acceptance, a refusal
/// or a cancellation.
/// </summary>
[EditionFeature(Feature.BusinessNumber)]
public sealed class TicketlessRegistration
{
    /// <summary>
    /// The delay after the first failed ask. Each later delay doubles it, up to
    /// <see cref="LongestDelay"/>.
    /// </summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The top of that curve, and the longest the attempt waits between asks unless the server
    /// asks for longer.
    /// </summary>
    public static readonly TimeSpan LongestDelay = TimeSpan.FromMinutes(1);

    private readonly IAccessCloudClient cloud;

    /// <summary>
    /// The form's contents. They are read only once the till has established that registration is
    /// needed.
    /// </summary>
    private readonly Func<CancellationToken, Task<CreateBusinessRequest?>> request;
    private readonly Func<BusinessCreated, CancellationToken, Task<bool>> accept;
    private readonly ITelephoneGrantStore grants;
    private readonly IScheduler scheduler;

    /// <param name="request">
    /// Reads the submit switch and the form, at the moment there is something to submit;
    /// <c>null</c> while the switch is off, and then nothing is posted and the attempt ends
    /// <see cref="TicketlessRegistrationOutcome.NotNeeded"/>.
    /// </param>
    /// <param name="accept">
    /// Decides the 201 answer. False is taken as the answer not fitting and ends the attempt
    /// <see cref="TicketlessRegistrationOutcome.Refused"/>.
    /// </param>
    /// <param name="grants">Tells whether the till holds a live trial grant.</param>
    public TicketlessRegistration(
        IAccessCloudClient cloud,
        Func<CancellationToken, Task<CreateBusinessRequest?>> request,
        Func<BusinessCreated, CancellationToken, Task<bool>> accept,
        ITelephoneGrantStore grants,
        IScheduler scheduler)
    {
        this.cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        this.request = request ?? throw new ArgumentNullException(nameof(request));
        this.accept = accept ?? throw new ArgumentNullException(nameof(accept));
        this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
        this.scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    }

    /// <summary>
    /// What ended the attempt as a refusal: a failure that asking again will not change, or an
    /// answer that was not accepted. Null after an acceptance or a cancellation.
    /// </summary>
    public AccessCallFailure? Refusal { get; private set; }

    /// <summary>How many times the server has been asked in the attempt just run.</summary>
    public int Attempts { get; private set; }

    /// <summary>
    /// Whether registration is needed at all: true only while the till holds a live trial grant.
    /// </summary>
    public bool IsNeeded
    {
        get
        {
            var grant = grants.ReadLive();
            return grant is not null && grant.Kind == TelephoneGrantKind.Trial;
        }
    }

    /// <summary>
    /// Drives the attempt to an end: posts, asks again after a delay while a retry is owed, and
    /// stops as soon as the answer is accepted, refused, or the attempt is cancelled.
    /// </summary>
    public async Task<TicketlessRegistrationOutcome> RunAsync(CancellationToken cancellationToken = default)
    {
        // The counters are reset first so that they describe only this run, even when it ends
        // NotNeeded before anything is posted.
        Attempts = 0;
        Refusal = null;

        // The grant is checked before the form is read, so the form is never read on a till
        // without a live trial grant.
        if (!IsNeeded)
        {
            return TicketlessRegistrationOutcome.NotNeeded;
        }

        CreateBusinessRequest? submitted;
        try
        {
            // Cancellation while the form is being read ends the attempt as Cancelled rather than
            // escaping to the caller.
            submitted = await request(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return TicketlessRegistrationOutcome.Cancelled;
        }

        if (submitted is null)
        {
            return TicketlessRegistrationOutcome.NotNeeded;
        }

        // Taken once, outside the loop: the request carries no ticket and does not vary between asks.
        var ticketless = submitted with { Ticket = null };

        TicketlessRegistrationOutcome answer;
        while (true)
        {
            // Counted before the call, so a cancelled ask still counts as one of the asks made.
            Attempts++;

            AccessCallResult<BusinessCreated> result;
            try
            {
                result = await cloud.CreateBusinessAsync(ticketless, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                answer = TicketlessRegistrationOutcome.Cancelled;
                break;
            }

            // A non-null value is taken as the 201 answer. Otherwise the failure is assumed to be
            // set, which the null-forgiving reads below rely on.
            var created = result.Value;
            if (created is not null)
            {
                if (await accept(created, cancellationToken).ConfigureAwait(false))
                {
                    return TicketlessRegistrationOutcome.Registered;
                }

                // An answer the accept callback rejects is recorded as a refusal with an empty
                // detail, so Refusal is never null after a Refused outcome.
                Refusal = new AccessCallFailure(AccessCallFailureKind.Other, "client.answer_not_accepted", string.Empty);
                return TicketlessRegistrationOutcome.Refused;
            }

            // A failure that is not worth retrying ends the attempt.
            var failure = result.Failure;
            // The false flag is passed as it stands. Only RetryLater keeps the loop going, and
            // every other class ends the attempt at once.
            if (BackgroundRegistrationClasses.Of(failure!, false) != BackgroundRegistrationClass.RetryLater)
            {
                Refusal = failure!;
                return TicketlessRegistrationOutcome.Refused;
            }

            try
            {
                // Attempts is at least 1 here, so the first wait is FirstDelay, and a longer
                // RetryAfter from the server replaces it.
                await scheduler.Delay(DelayAfter(Attempts, failure!.RetryAfter), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                answer = TicketlessRegistrationOutcome.Cancelled;
                break;
            }
        }

        return answer;
    }

    /// <summary>
    /// The delay the next ask comes after, given how many asks there have been and what the
    /// answer asked for: doubling from <see cref="FirstDelay"/> until it reaches
    /// <see cref="LongestDelay"/>, where it stops. A longer delay asked for by the server wins.
    /// </summary>
    public static TimeSpan DelayAfter(int failures, TimeSpan? asked)
    {
        var delay = FirstDelay;
        // The doubling runs failures − 1 times, stopping early once the cap is reached. With a 15
        // s first delay, 1 gives 15 s, 2 gives 30 s and 3 gives 60 s; 4 or more stays at 60 s.
        // Zero or negative failures give FirstDelay.
        for (var i = 1; i < failures && delay < LongestDelay; i++)
        {
            delay += delay;
        }

        // This guards against a doubling that steps past the cap when LongestDelay is not a
        // power-of-two multiple of FirstDelay.
        if (delay > LongestDelay)
        {
            delay = LongestDelay;
        }

        // The server's delay wins only when it is longer. A shorter or null RetryAfter leaves the
        // computed delay, so the server cannot shorten the backoff.
        return asked is { } wanted && wanted > delay ? wanted : delay;
    }
}
