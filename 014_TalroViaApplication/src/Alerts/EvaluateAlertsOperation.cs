using TalroVia.Application.Backup;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Runs every built-in check and every registered source, keeps those that
/// answer, and reconciles the result against recorded history and against what
/// this user has acknowledged.
/// </summary>
[EditionFeature(Feature.BackOffice)]
public sealed class EvaluateAlertsOperation(
    ViewLowStockOperation lowStock,
    ViewNegativeStockOperation negativeStock,
    ViewPaymentWorklistOperation supplierPayments,
    ViewSessionHistoryOperation sessions,
    IBackupHistoryStore backups,
    IHeldOrderStore heldOrders,
    IPendingWorkQuery pendingWork,
    IAlertAcknowledgementStore acknowledgements,
    IStockNameDirectory names,
    IAlertStateStore state,
    IEnumerable<IAlertSource> sources,
    SettingsService settings,
    IClock clock,
    Func<Guid> sellableLocation,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : GuardedOperation<DateOnly, AlertEvaluation>(audit, branchUid, registerUid)
{
    /// <summary>
    /// How many of this register's sessions are read when looking for one that
    /// has been left open.
    /// </summary>
    private const int Probe = 20;

    /// <summary>
    /// Far above any display cap. Used where the number must be EXACT; the UI
    /// caps what it SHOWS, not what is counted.
    /// </summary>
    private const int ExactLimit = 1000;

    /// <summary>
    /// Passed to the negative-stock read. The alert's count is the number of positions that read
    /// returns.
    /// </summary>
    private const int NegativeLimit = 50;

    /// <summary>
    /// How many detail rows an alert carries; the count itself is never limited by this.
    /// </summary>
    private const int TopItems = 5;
    private readonly IStockNameDirectory names =
        names ?? throw new ArgumentNullException(nameof(names));
    private readonly IAlertStateStore state =
        state ?? throw new ArgumentNullException(nameof(state));
    private readonly IReadOnlyList<IAlertSource> sources =
        [.. sources ?? throw new ArgumentNullException(nameof(sources))];
    private readonly ViewLowStockOperation lowStock =
        lowStock ?? throw new ArgumentNullException(nameof(lowStock));
    private readonly ViewNegativeStockOperation negativeStock =
        negativeStock ?? throw new ArgumentNullException(nameof(negativeStock));
    private readonly ViewPaymentWorklistOperation supplierPayments =
        supplierPayments ?? throw new ArgumentNullException(nameof(supplierPayments));
    private readonly ViewSessionHistoryOperation sessions =
        sessions ?? throw new ArgumentNullException(nameof(sessions));
    private readonly IBackupHistoryStore backups =
        backups ?? throw new ArgumentNullException(nameof(backups));
    private readonly IHeldOrderStore heldOrders =
        heldOrders ?? throw new ArgumentNullException(nameof(heldOrders));
    private readonly IPendingWorkQuery pendingWork =
        pendingWork ?? throw new ArgumentNullException(nameof(pendingWork));
    private readonly IAlertAcknowledgementStore acknowledgements =
        acknowledgements ?? throw new ArgumentNullException(nameof(acknowledgements));
    private readonly SettingsService settings =
        settings ?? throw new ArgumentNullException(nameof(settings));
    private readonly IClock clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly Func<Guid> sellableLocation =
        sellableLocation ?? throw new ArgumentNullException(nameof(sellableLocation));
    private readonly Guid branchUid = branchUid;

    protected override PermissionKey RequiredPermission => Permissions.DashboardView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<AlertEvaluation> ExecuteAsync(
        UserActor actor, DateOnly request, CancellationToken cancellationToken)
    {
        // The instant is read once so every check in this pass, and the reconciliation, measures
        // age against the same moment.
        var pass = new EvaluationPass();
        var now = clock.Effective;

        await EvaluateStockAsync(actor, request, pass, cancellationToken)
            .ConfigureAwait(false);

        await EvaluateCreditAsync(actor, request, now, pass, cancellationToken)
            .ConfigureAwait(false);

        await EvaluateCashAsync(actor, request, now, pass, cancellationToken)
            .ConfigureAwait(false);

        EvaluateOperations(actor, request, now, pass);

        await EvaluateSourcesAsync(actor, request, now, pass, cancellationToken)
            .ConfigureAwait(false);

        // Reconcile BEFORE acknowledgements merge in: the stream
        // records that a condition is TRUE, and an answer must never reach in and
        // change what has been observed. An acknowledged alert still has to close
        // cleanly when its stock comes back, or the strip would hide the end of it.
        var openedAt = Reconcile(pass, now);
        // The opening times come from Reconcile, so Merge can tell whether an answer predates the
        // current episode.
        var active = Merge(actor, request, pass.Found, openedAt);
        return new AlertEvaluation(request, active);
    }

    /// <summary>
    /// Reconciles what was just evaluated against what was already observed, in
    /// ONE batch rather than one write per alert.
    ///
    /// A FAILED OBSERVATION CHANGES NOTHING — a master that could not answer is
    /// absent from the answered set and its open rows stay open.
    ///
    /// If a write fails the cockpit shows this pass without it and tries again
    /// next evaluation.
    /// </summary>
    private Dictionary<(string MasterId, Guid SubjectUid), DateTimeOffset> Reconcile(
        EvaluationPass pass, DateTimeOffset now)
    {
        var since = new Dictionary<(string MasterId, Guid SubjectUid), DateTimeOffset>();

        IReadOnlyDictionary<(string MasterId, Guid SubjectUid), AlertEpisode> open;
        try
        {
            open = state.ReadOpen();
        }
        catch (Exception exception)
        {
            Faults.Report(
                exception,
                nameof(EvaluateAlertsOperation) + "." + nameof(Reconcile) + "."
                    + nameof(IAlertStateStore.ReadOpen));
            // With no memory of when a condition began, everything this pass
            // sees is taken as beginning now.
            foreach (var alert in pass.Found)
            {
                since[(alert.Definition.Id, alert.SubjectUid)] = now;
            }

            // Nothing is recorded or closed on this path, so every open episode survives until a
            // pass that can read the store.
            return since;
        }

        var writes = new List<AlertEpisodeWrite>();
        var present = new HashSet<(string MasterId, Guid SubjectUid)>();

        foreach (var alert in pass.Found)
        {
            var key = (MasterId: alert.Definition.Id, alert.SubjectUid);
            present.Add(key);

            if (open.TryGetValue(key, out var memory))
            {
                // An alert's own occurrence stands for the WHOLE period it has
                // been true, not its weekday — so a condition
                // that began on a Monday still says Monday on Friday, and only
                // the clock says how long it has gone on.
                since[key] = memory.Since;
                // An episode already open is rewritten only when its count moved or went past its
                // recorded peak. An unchanged count costs no write, so a steady condition leaves
                // the store untouched pass after pass.
                if (memory.LastCount != alert.Count || memory.PeakCount < alert.Count)
                {
                    writes.Add(new AlertEpisodeWrite(key.MasterId, key.SubjectUid, alert.Count));
                }
            }
            else
            {
                since[key] = now;
                writes.Add(new AlertEpisodeWrite(key.MasterId, key.SubjectUid, alert.Count));
            }
        }

        // Only under a master that ANSWERED is the episode true no longer — a
        // pass that could not read says nothing about whether the condition
        // continues, which is the whole of the failed-observation rule.
        var closed = open.Keys
            .Where(key => pass.Answered.Contains(key.MasterId) && !present.Contains(key))
            .ToList();
        // The store is called only when there is something to open, update or close.
        if (writes.Count > 0 || closed.Count > 0)
        {
            try
            {
                state.Record(writes, closed, now);
            }
            catch (Exception exception)
            {
                // Shown without the reconciliation, and this pass is tried again.
                Faults.Report(
                    exception,
                    nameof(EvaluateAlertsOperation) + "." + nameof(Reconcile) + "."
                        + nameof(IAlertStateStore.Record));
            }
        }

        return since;
    }

    private async Task EvaluateSourcesAsync(
        UserActor actor,
        DateOnly occurrence,
        DateTimeOffset now,
        EvaluationPass pass,
        CancellationToken cancellationToken)
    {
        foreach (var source in sources)
        {
            var definition = source.Definition;
            // A check that is switched off or not permitted to this user never reaches the
            // answered set. Its open episodes therefore stay open rather than being closed by a
            // user who simply cannot see it.
            if (!Enabled(definition) || !actor.Permissions.Has(definition.Permission))
            {
                continue;
            }

            var read = await source.ReadAsync(actor, now, cancellationToken).ConfigureAwait(false);
            if (read is AlertSourceRead answered)
            {
                Add(pass, definition, occurrence, answered.Count, answered.Items);
            }
            // Not ANSWERED is not FOUND: a source that could not
            // read stays out of the answered set, so its open episodes stay open.
        }
    }

    private async Task EvaluateStockAsync(
        UserActor actor, DateOnly occurrence, EvaluationPass pass,
        CancellationToken cancellationToken)
    {
        var low = AlertCatalog.LowStock;
        var out_ = AlertCatalog.OutOfStock;
        var wantLow = Enabled(low) && actor.Permissions.Has(low.Permission);
        var wantOut = Enabled(out_) && actor.Permissions.Has(out_.Permission);
        if (wantLow || wantOut)
        {
            var outcome = await lowStock
                .InvokeAsync(actor, sellableLocation(), cancellationToken)
                .ConfigureAwait(false);
            // A null result is treated like a denial: neither stock master counts as answered.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { } rows)
            {
                if (wantLow)
                {
                    var below = rows
                        .Where(row => row.Condition == StockCondition.LowStock)
                        .ToList();
                    Add(pass, low, occurrence, below.Count, StockItems(below));
                }

                if (wantOut)
                {
                    var out_rows = rows
                        .Where(row => row.Condition == StockCondition.OutOfStock)
                        .ToList();
                    Add(pass, out_, occurrence, out_rows.Count, StockItems(out_rows));
                }
            }
            // Denied or blocked it produced no reading, so it is simply not
            // ANSWERED — a later pass gets another chance.
        }

        var negative = AlertCatalog.NegativeStock;
        if (Enabled(negative) && actor.Permissions.Has(negative.Permission))
        {
            var outcome = await negativeStock
                .InvokeAsync(actor, NegativeLimit, cancellationToken)
                .ConfigureAwait(false);
            if (outcome.Verdict == GuardVerdict.Executed)
            {
                // A missing position list counts as an answer of zero, which closes any open
                // negative-stock episode.
                var positions = outcome.Result.Positions ?? [];
                Add(pass, negative, occurrence, positions.Count, NegativeItems(positions));
            }
        }
    }

    /// <summary>
    /// At most a few items, biggest shortfall first — never the whole list.
    /// </summary>
    private IReadOnlyList<AlertItem> StockItems(
        List<(Guid ProductUid, Quantity OnHand, Quantity Minimum, StockCondition Condition)> rows)
    {
        // Largest shortfall (minimum minus on hand) comes first. Example: minimum 10 with 2 on
        // hand (short 8) ranks above minimum 5 with 0 on hand (short 5). On equal shortfall, the
        // larger minimum wins.
        var shown = rows
            .OrderByDescending(row => row.Minimum.ScaledUnits - row.OnHand.ScaledUnits)
            .ThenByDescending(row => row.Minimum.ScaledUnits)
            .Take(TopItems)
            .ToList();
        var named = NamesOf(shown.Select(row => row.ProductUid));
        return
        [
            .. shown.Select(row =>
            {
                // A product the directory did not return is shown with an empty name and SKU.
                named.TryGetValue(row.ProductUid, out var name);
                return new AlertItem(
                    name?.Name ?? string.Empty,
                    name?.Sku ?? string.Empty,
                    Quantity: row.OnHand,
                    Minimum: row.Minimum);
            })
        ];
    }

    private IReadOnlyList<AlertItem> NegativeItems(IReadOnlyList<NegativePosition> positions)
    {
        // The most negative balance comes first.
        var shown = positions.OrderBy(position => position.OnHand.ScaledUnits)
            .Take(TopItems)
            .ToList();
        var named = NamesOf(shown.Select(position => position.ProductUid));
        return
        [
            .. shown.Select(position =>
            {
                named.TryGetValue(position.ProductUid, out var name);
                return new AlertItem(
                    name?.Name ?? string.Empty,
                    name?.Sku ?? string.Empty,
                    Quantity: position.OnHand,
                    When: position.WentNegativeAt);
            })
        ];
    }

    /// <summary>
    /// Names are presentation, so a catalogue that cannot produce one is not a
    /// reason to say no stock information exists — the count is still true and
    /// the row is still worth showing.
    /// </summary>
    private IReadOnlyDictionary<Guid, StockProductName> NamesOf(IEnumerable<Guid> productUids)
    {
        // Duplicates are removed before the lookup, and an empty set never calls the directory.
        var wanted = productUids.Distinct().ToArray();
        try
        {
            return wanted.Length == 0
                ? new Dictionary<Guid, StockProductName>()
                : names.Products(wanted);
        }
        catch (Exception exception)
        {
            Faults.Report(exception, nameof(EvaluateAlertsOperation) + "." + nameof(NamesOf));
            return new Dictionary<Guid, StockProductName>();
        }
    }

    private async Task EvaluateCreditAsync(
        UserActor actor, DateOnly occurrence, DateTimeOffset now,
        EvaluationPass pass, CancellationToken cancellationToken)
    {
        var due = AlertCatalog.SupplierPaymentsDue;
        if (!Enabled(due) || !actor.Permissions.Has(due.Permission))
        {
            return;
        }

        // The threshold is read as days ahead of now. The worklist is asked for up to ExactLimit
        // rows, so the count is the number of rows returned.
        var window = now.AddDays(Threshold(due));
        var outcome = await supplierPayments
            .InvokeAsync(
                actor,
                PaymentWorklistQuery.DueBy(window, ExactLimit),
                cancellationToken)
            .ConfigureAwait(false);
        if (outcome.Verdict == GuardVerdict.Executed)
        {
            // The supplier's own bill number is preferred, and the internal document number is
            // used when it is empty.
            Add(pass, due, occurrence, outcome.Result.Rows.Count, [
                .. outcome.Result.Rows.Take(TopItems).Select(bill => new AlertItem(
                    bill.SupplierName,
                    bill.Balance.SupplierBillNumber.Length > 0
                        ? bill.Balance.SupplierBillNumber
                        : bill.Balance.DocumentNumber,
                    Amount: bill.Balance.Outstanding,
                    When: bill.Balance.DueAtUtc))
            ]);
        }
    }

    private async Task EvaluateCashAsync(
        UserActor actor, DateOnly occurrence, DateTimeOffset now,
        EvaluationPass pass, CancellationToken cancellationToken)
    {
        var open = AlertCatalog.RegisterLeftOpen;
        if (!Enabled(open) || !actor.Permissions.Has(open.Permission))
        {
            return;
        }

        // Scoped to THIS till, deliberately: "a session open too long" means the
        // current register, still open yet several days old — the condition
        // that actually leaves money unattended.
        var outcome = await sessions
            .InvokeAsync(actor, RegisterSessionFilter.ForOneRegister(OwnRegisterUid, Probe), cancellationToken)
            .ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } history)
        {
            return;
        }

        // This threshold is in hours. Example: 48 flags a session opened 48 hours or more before
        // now.
        var stale = TimeSpan.FromHours(Threshold(open));
        var stranded = history.Where(session => session.IsOpen
            && now - session.OpenedAtUtc >= stale).ToList();
        Add(pass, open, occurrence, stranded.Count, [
            .. stranded.Take(TopItems).Select(session => new AlertItem(
                string.Empty,
                string.Empty,
                When: session.OpenedAtUtc))
        ]);
    }

    private void EvaluateOperations(
        UserActor actor, DateOnly occurrence, DateTimeOffset now, EvaluationPass pass)
    {
        var backup = AlertCatalog.StaleBackup;
        if (Enabled(backup) && actor.Permissions.Has(backup.Permission))
        {
            var verified = backups.LastVerified();
            // With no verified backup the age is taken as zero, so this alert stays silent. That
            // case belongs to BackupNotSetUp below. Example: a threshold of 7 and a last verified
            // start 8 days ago gives 1; 6 days ago gives 0.
            var age = verified is null
                ? TimeSpan.Zero
                : now - DateTimeOffset.FromUnixTimeSeconds(verified.StartedAtUtc);
            Add(pass, backup, occurrence,
                verified is not null && age >= TimeSpan.FromDays(Threshold(backup)) ? 1 : 0);
        }

        var never = AlertCatalog.BackupNotSetUp;
        if (Enabled(never) && actor.Permissions.Has(never.Permission))
        {
            Add(pass, never, occurrence, backups.LastVerified() is null ? 1 : 0);
        }

        var failed = AlertCatalog.FailedBackup;
        if (Enabled(failed) && actor.Permissions.Has(failed.Permission))
        {
            var recent = backups.Recent(1);
            Add(pass, failed, occurrence,
                recent.Count > 0 && recent[0].Outcome == BackupOutcome.Failed ? 1 : 0);
        }

        var held = AlertCatalog.HeldOrderStale;
        if (Enabled(held) && actor.Permissions.Has(held.Permission))
        {
            // All of them, not the first screenful, so the count is the true one.
            var age = TimeSpan.FromHours(Threshold(held));
            // Sorting oldest first makes the carried items the longest-held orders.
            var stale = heldOrders.List(OwnRegisterUid, int.MaxValue)
                .Where(order => now - order.HeldAtUtc >= age)
                .OrderBy(order => order.HeldAtUtc)
                .ToList();
            Add(pass, held, occurrence, stale.Count, [
                .. stale.Take(TopItems).Select(order => new AlertItem(
                    string.IsNullOrWhiteSpace(order.Name) ? order.Reference : order.Name,
                    order.CustomerName,
                    Amount: order.Total,
                    When: order.HeldAtUtc))
            ]);
        }

        var stalled = AlertCatalog.StalledPendingWork;
        if (Enabled(stalled) && actor.Permissions.Has(stalled.Permission))
        {
            var summary = pendingWork.Read();
            // When the work counts as stalled, the count is the summary's total, not only the
            // stalled part.
            Add(pass, stalled, occurrence,
                summary.IsStalledAt(now, TimeSpan.FromHours(Threshold(stalled))) ? summary.TotalCount : 0);
        }
    }

    private static void Add(
        EvaluationPass pass,
        AlertDefinition definition,
        DateOnly occurrence,
        int count,
        IReadOnlyList<AlertItem>? items = null)
    {
        // The master is marked as answered even when the count is zero. That is what lets
        // Reconcile close its open episodes once the condition clears. A zero count adds no alert,
        // and any items passed with it are dropped.
        pass.Answered.Add(definition.Id);
        if (count <= 0)
        {
            return;
        }

        // Every built-in alert uses Guid.Empty as its subject, so each master has at most one
        // episode. The key is then just (Id, Guid.Empty).
        pass.Found.Add(new ActiveAlert(definition, Guid.Empty, occurrence, count, null, null, Items: items));
    }

    private List<ActiveAlert> Merge(
        UserActor actor,
        DateOnly occurrence,
        List<ActiveAlert> found,
        IReadOnlyDictionary<(string MasterId, Guid SubjectUid), DateTimeOffset> since)
    {
        if (found.Count == 0)
        {
            return found;
        }

        // Only acknowledgements given within the seen window can match a
        // condition that is being evaluated now.
        var acknowledged = acknowledgements.ReadSince(
            occurrence.AddDays(1 - SeenDays()), actor.UserUid);
        var hidden = HiddenFromStrip(actor);
        for (var index = 0; index < found.Count; index++)
        {
            var alert = found[index];
            if (hidden.Contains(alert.Definition.Id))
            {
                // Hidden alerts are still returned and only flagged. Acknowledgement below applies
                // to them the same way.
                found[index] = alert = alert with { HiddenFromStrip = true };
            }

            // Pinned alerts are never marked acknowledged, whatever answer exists for them.
            if (alert.IsPinned
                || !acknowledged.TryGetValue((alert.Definition.Id, alert.SubjectUid), out var answer))
            {
                continue;
            }

            // An answer given BEFORE this alert's current occurrence began does
            // not silence it: that was answered about a different period. An
            // occurrence with no remembered start is taken as answered.
            if (!since.TryGetValue((alert.Definition.Id, alert.SubjectUid), out var begunAt)
                || answer.AtUtc >= begunAt)
            {
                found[index] = alert with
                {
                    AcknowledgedBy = answer.ActorUid,
                    AcknowledgedAtUtc = answer.AtUtc,
                    SeenCount = answer.CountSeen,
                };
            }
        }

        return found;
    }

    /// <summary>
    /// The hidden choice is stored as text — anything other than a text value
    /// is read as nothing hidden.
    /// </summary>
    private HashSet<string> HiddenFromStrip(UserActor actor)
    {
        var choice = settings.StoredAt(new SettingKey(
            SettingsCatalog.AlertStripHidden.Id,
            SettingScope.User,
            actor.UserUid));
        return AlertStripChoice.Parse(choice is { Kind: SettingValueKind.Text } stored ? stored.AsText() : null);
    }

    private int SeenDays()
    {
        var value = settings.EffectiveValue(SettingsCatalog.AlertSeenDays, Scope()).Value.AsNumber();
        // The number is clamped to 1..30 before the cast, so the window always covers at least the
        // occurrence day and at most 30 days.
        return (int)Math.Clamp(value, 1, 30);
    }

    private bool Enabled(AlertDefinition definition)
    {
        // A definition not in this build is off regardless of settings.
        if (!definition.IsInBuild)
        {
            return false;
        }

        var setting = SettingsCatalog.Find(definition.EnabledSettingId);
        // A definition whose enable setting is not in the catalogue is treated as off. Threshold
        // below throws instead.
        return setting is not null
            && settings.EffectiveValue(setting, Scope()).Value.AsFlag();
    }

    /// <summary>
    /// A threshold that controls visible business behaviour
    /// belongs to the setting role. An alert definition naming a setting the
    /// catalogue does not hold is a definition that cannot be shipped — so this
    /// fails loudly rather than quietly treating the policy as zero.
    /// </summary>
    private int Threshold(AlertDefinition definition)
    {
        var setting = SettingsCatalog.Find(definition.ThresholdSettingId)
            ?? throw new InvalidOperationException(
                $"Alert type '{definition.Id}' has no threshold setting registered as "
                + $"'{definition.ThresholdSettingId}'. Either declare HasThreshold: false on it or "
                + "register the setting in SettingsCatalog -- a threshold defaulted in code is the "
                + "hardcoded policy CLAUDE.md §5 rule 8 forbids.");
        // The cast to int truncates any fractional setting value.
        return (int)settings.EffectiveValue(setting, Scope()).Value.AsNumber();
    }

    private SettingScopeContext Scope() => new(branchUid, null, null);
}
