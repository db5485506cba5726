/*
 * Declares cloud telemetry ports: event types, a sink that queues licence-state and
 * administrator-recovery events, a store that holds outgoing events and analytics batches, and a
 * client that posts JSON bodies. The store's methods fit a cycle of reading due items, sending
 * them through the client, then acknowledging them or rescheduling them to a later time, with
 * expired rows deleted.
 */
using TalroVia.Application.Licensing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Telemetry;

public enum CloudTelemetryEventType
{
    /// <summary>
    /// ApplicationStarted is 0, so an unset CloudTelemetryEventType reads as ApplicationStarted.
    /// </summary>
    ApplicationStarted = 0,
    CloudOnboardingCompleted = 1,
    LicenceStateChanged = 2,
    AdministratorRecoveryCompleted = 3
}

public interface ICloudTelemetrySink
{
    void TryQueueLicenceState(string state);
    void TryQueueAdministratorRecovery(string method);
}

public interface ICloudTelemetryStore
{
    void EnsureCollectionStarted(DateTimeOffset now);
    void EnqueueEvent(TelemetryEventOutboxItem item);
    IReadOnlyList<TelemetryEventOutboxItem> ReadDueEvents(DateTimeOffset now, int limit);
    void AcknowledgeEvents(IReadOnlyList<Guid> eventIds);
    void RescheduleEvents(IReadOnlyList<Guid> eventIds, DateTimeOffset nextEligibleAt);
    void DeleteExpired(DateTimeOffset now);
    void CreateClosedDaySnapshot(DateTimeOffset now, IIdGenerator ids);
    /// <summary>
    /// The result is nullable, and both this method and CreateClosedDaySnapshot take ids from the
    /// caller's IIdGenerator.
    /// </summary>
    TelemetryAnalyticsBatch? ReadDueAnalyticsBatch(DateTimeOffset now, int limit, IIdGenerator ids);
    void AcknowledgeAnalyticsBatch(Guid batchId);
    void RescheduleAnalyticsBatch(Guid batchId, DateTimeOffset nextEligibleAt);
}

public interface ICloudTelemetryClient
{
    Task<DeviceCloudOperationResult> SendEventsAsync(
        string bodyJson,
        CancellationToken cancellationToken = default);

    Task<DeviceCloudOperationResult> SendAnalyticsAsync(
        string bodyJson,
        CancellationToken cancellationToken = default);
}
