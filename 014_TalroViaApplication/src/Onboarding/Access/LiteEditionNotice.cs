using System.Threading;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>What the cloud answers when it has taken an edition notice.</summary>
public sealed record EditionNoticeAccepted
{
    public static EditionNoticeAccepted Instance { get; } = new();
}

/// <summary>The edition a notice was last sent for, and when.</summary>
public sealed record EditionNoticeRecord(ProductEdition Edition, DateTimeOffset SentAtUtc);

/// <summary>The one message a <c>Lite</c> keeps saying: which edition it is, which version it runs, the machine it is on.</summary>
/// <remarks>
/// <para>
/// Registration is <b>not retried from this class</b>: that is <see cref="LiteRegistrationRetry"/>'s job.
/// </para>
/// <para>
/// Gated on the registration seal rather than on the edition alone.
/// </para>
/// </remarks>
public sealed class LiteEditionNotice
{
    public const string LogArea = "cloud.edition_notice";

    public static readonly TimeSpan Every = TimeSpan.FromHours(24);

    /// <remarks>
    /// Nothing is sent by a call that is not due, so <see cref="Every"/> still bounds how often the notice goes out.
    /// </remarks>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    public static readonly TimeSpan FirstAfterStart = TimeSpan.FromMinutes(2);

    private readonly IEditionNoticeClient client;
    private readonly IDatastoreSealStore seal;
    private readonly IEditionNoticeStore store;
    private readonly ISoftFingerprintSource fingerprint;
    private readonly Func<MachineSignalHashes> signals;
    private readonly IClock clock;
    private readonly string appVersion;
    private readonly ProductEdition edition;
    private readonly ILog log;
    private readonly Lock gate = new();
    private EditionNoticeRecord? sentThisSession;
    private DateTimeOffset? notBefore;
    private int running;

    public LiteEditionNotice(
        IEditionNoticeClient client,
        IDatastoreSealStore seal,
        IEditionNoticeStore store,
        ISoftFingerprintSource fingerprint,
        Func<MachineSignalHashes> signals,
        IClock clock,
        string appVersion,
        ProductEdition edition,
        ILog? log = null)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.seal = seal ?? throw new ArgumentNullException(nameof(seal));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        this.signals = signals ?? throw new ArgumentNullException(nameof(signals));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        this.appVersion = appVersion;
        this.edition = edition;
        this.log = log ?? NullLog.Instance;
    }

    /// <summary>Sends the notice if it is due, and never says anything from two callers at once.</summary>
    /// <remarks>
    /// <see cref="IsRegistered"/> is checked before anything else is read on purpose: a device with no registered
    /// business sends nothing.
    /// </remarks>
    public async Task<EditionNoticeResult> TryAsync(CancellationToken cancellationToken = default)
    {
        // Only one attempt runs at a time; a second caller gets Busy at once instead of waiting,
        // so two notices are never in flight together.
        if (Interlocked.Exchange(ref running, 1) == 1)
        {
            return EditionNoticeResult.Busy;
        }

        try
        {
            if (!IsRegistered())
            {
                return EditionNoticeResult.NotRegistered;
            }

            var now = clock.Effective;
            if (!IsDue(now))
            {
                return EditionNoticeResult.NotDue;
            }

            // Fingerprint and signals are read fresh for each send, only after the gates have
            // passed.
            var request = new EditionNoticeRequest(edition, appVersion, fingerprint.Read(), signals());
            var result = await client.SendEditionNoticeAsync(request, cancellationToken).ConfigureAwait(false);
            if (result.Value is not null)
            {
                lock (gate)
                {
                    // The session copy keeps IsDue correct even if store.Record below does not
                    // persist or throws.
                    sentThisSession = new EditionNoticeRecord(edition, now);
                    // A success clears any back-off left by an earlier failure.
                    notBefore = null;
                }
                store.Record(edition, now);
                log.Write(LogLevel.Info, LogArea, "sent", LogField.Text("edition", $"{edition}"));
                return EditionNoticeResult.Sent;
            }

            var failure = result.Failure;
            // A server RetryAfter longer than Every pushes the next try out to it; a shorter or
            // missing one still waits a full day. With RetryAfter of 30 hours, the next try is 30
            // hours after now.
            var wait = failure.RetryAfter is { } floor && floor > Every ? floor : Every;
            lock (gate)
            {
                // The back-off is held only in memory, so after a restart IsDue again rests on the
                // stored record alone.
                notBefore = now.Add(wait);
            }
            log.Write(
                LogLevel.Info,
                LogArea,
                "failed",
                LogField.Text("kind", failure.Kind.ToString()),
                LogField.Text("code", failure.Code),
                LogField.Number("status", failure.Status));
            return EditionNoticeResult.Failed;
        }
        finally
        {
            // Released in finally so a throw or cancellation during the send cannot leave the
            // notice stuck as Busy.
            Volatile.Write(ref running, 0);
        }
    }

    /// <remarks>
    /// Due a day after the latest send, and at once when the latest send was for another edition.
    /// </remarks>
    internal bool IsDue(DateTimeOffset now)
    {
        EditionNoticeRecord? session;
        DateTimeOffset? notBefore;
        lock (gate)
        {
            session = sentThisSession;
            notBefore = this.notBefore;
        }

        // The failure back-off is checked first and overrides everything, including an edition
        // change.
        if (notBefore is { } floor && now < floor)
        {
            return false;
        }

        var latest = Latest(store.Read(), session);
        // An edition switch makes the notice due at once; with no record at all it is due on the
        // first check.
        return latest is null || latest.Edition != edition || now - latest.SentAtUtc >= Every;
    }

    /// <remarks>The later of the stored and the session record wins.</remarks>
    private static EditionNoticeRecord? Latest(EditionNoticeRecord? stored, EditionNoticeRecord? session) =>
        stored is null ? session : session is not null && session.SentAtUtc >= stored.SentAtUtc ? session : stored;

    /// <remarks>Only a sealed, no longer pending business counts as registered.</remarks>
    private bool IsRegistered()
    {
        var seal = this.seal.Read();
        // A pending seal, a missing seal or any other source counts as not registered.
        return seal is { IsPending: false, Source: DatastoreSealSource.TelephoneSetup or DatastoreSealSource.BusinessCreated or DatastoreSealSource.DeviceAdded };
    }
}
