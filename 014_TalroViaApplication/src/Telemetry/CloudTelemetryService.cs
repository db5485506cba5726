using System.Text.Json;
using System.Text.Json.Nodes;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Telemetry;

/// <summary>
/// Queues this computer's telemetry events in the store and, once the sales screen is ready, sends what is due to
/// the cloud on a schedule: events first, then the closed days' analytics, each acknowledged when the cloud takes it
/// and rescheduled when it doesn't. Queuing is best effort: a store that can't take an event never stops the caller.
/// </summary>
public sealed class CloudTelemetryService : ICloudTelemetrySink
{
    /// <summary>How often due events and analytics are sent.</summary>
    public static readonly TimeSpan SendInterval = TimeSpan.FromMinutes(15);

    private const int BatchLimit = 50;
    private static readonly TimeSpan EventLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(30);

    private readonly ICloudTelemetryStore store;
    private readonly ICloudTelemetryClient client;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly string appVersion;

    public CloudTelemetryService(ICloudTelemetryStore store, ICloudTelemetryClient client, IIdGenerator ids, IClock clock, string appVersion)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.ids = ids ?? throw new ArgumentNullException(nameof(ids));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.appVersion = appVersion ?? string.Empty;
    }

    /// <summary>Starts the periodic send; disposing the result stops it.</summary>
    public IAsyncDisposable StartAfterSalesReady(IScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        return scheduler.SchedulePeriodic(SendInterval, SendDueAsync);
    }

    public void TryQueueApplicationStarted() =>
        TryQueue(CloudTelemetryEventType.ApplicationStarted, new JsonObject { ["appVersion"] = appVersion });

    public void TryQueueLicenceState(string state) =>
        TryQueue(CloudTelemetryEventType.LicenceStateChanged, new JsonObject { ["state"] = state });

    public void TryQueueAdministratorRecovery(string method) =>
        TryQueue(CloudTelemetryEventType.AdministratorRecoveryCompleted, new JsonObject { ["method"] = method });

    /// <summary>Sends the due events, then the due analytics batch.</summary>
    public async Task SendDueAsync(CancellationToken cancellationToken)
    {
        DateTimeOffset now = clock.Effective;
        store.EnsureCollectionStarted(now);
        store.DeleteExpired(now);

        IReadOnlyList<TelemetryEventOutboxItem> due = store.ReadDueEvents(now, BatchLimit);
        if (due.Count > 0)
        {
            var events = new JsonArray();
            foreach (TelemetryEventOutboxItem item in due)
            {
                events.Add(new JsonObject
                {
                    ["eventId"] = item.EventId,
                    ["type"] = JsonNamingPolicy.SnakeCaseLower.ConvertName(item.EventType.ToString()),
                    ["occurredAt"] = item.OccurredAtUtc,
                    ["payload"] = JsonNode.Parse(item.PayloadJson),
                });
            }

            string body = new JsonObject { ["appVersion"] = appVersion, ["events"] = events }.ToJsonString();
            var sent = await client.SendEventsAsync(body, cancellationToken).ConfigureAwait(false);
            List<Guid> eventIds = due.Select(item => item.EventId).ToList();
            if (sent.Succeeded) store.AcknowledgeEvents(eventIds);
            else store.RescheduleEvents(eventIds, now + RetryDelay);
        }

        store.CreateClosedDaySnapshot(now, ids);
        if (store.ReadDueAnalyticsBatch(now, BatchLimit, ids) is { } batch)
        {
            var sent = await client.SendAnalyticsAsync(batch.BodyJson, cancellationToken).ConfigureAwait(false);
            if (sent.Succeeded) store.AcknowledgeAnalyticsBatch(batch.BatchId);
            else store.RescheduleAnalyticsBatch(batch.BatchId, now + RetryDelay);
        }
    }

    private void TryQueue(CloudTelemetryEventType type, JsonObject payload)
    {
        try
        {
            DateTimeOffset now = clock.Effective;
            store.EnqueueEvent(new TelemetryEventOutboxItem(ids.NewId(), type, payload.ToJsonString(), now, 0, now, now + EventLifetime));
        }
        catch (Exception)
        {
            // Best effort: telemetry never stops the work that reports it.
        }
    }
}
