namespace TalroVia.Application.Alerts;

using TalroVia.Core.Editions;

/// <summary>The <b>currently unresolved</b> episode of one alert: when it started, the
/// count seen on the latest read, and the highest count seen during the episode.</summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertEpisode(DateTimeOffset Since, int LastCount, int PeakCount);

/// <summary>The shape of a source's current read: its single <c>Count</c> plus its item
/// list. <b>Not persisted.</b></summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertSourceRead(int Count, IReadOnlyList<AlertItem> Items);

/// <summary>
/// One requested change to an alert episode: the alert, its subject and the count from the latest
/// read.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertEpisodeWrite(string AlertId, Guid SubjectUid, int Count);

/// <summary>One materialised log row (the log table). Kind = what happened
/// (<see cref="AlertHistoryKind"/>); AlertId/Subject = what; At = when; SeenBy = by whom
/// (null = system/no-one).</summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertHistoryRow(
    AlertHistoryKind Kind, string AlertId, Guid SubjectUid, int Count,
    DateTimeOffset At, Guid? SeenBy);

/// <summary>
/// Filter and paging for the history log. A null bound, id set or kind leaves that filter off; rows
/// come newest first unless OldestFirst is set.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertHistoryQuery(
    DateTimeOffset? FromUtc, DateTimeOffset? ToUtc,
    IReadOnlyCollection<string>? AlertIds, AlertHistoryKind? Kind,
    int Offset, int PageSize, bool OldestFirst = false);

/// <summary>
/// One page of log rows, with Total counting every row that matches the query rather than just this
/// page.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public readonly record struct AlertHistoryPage(
    IReadOnlyList<AlertHistoryRow> Rows, int Total);
