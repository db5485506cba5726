/*
 * Runs the add-to-shop job and reports its outcome. AddSelectedAsync and ConfirmAddAllAsync, the
 * latter through RunAddAllAsync, both build an AddAllFromLibraryRequest and hand it to
 * RunAddAsync. RunAddAsync owns addStop, and a non-null addStop is what IsAddRunning means.
 * Progress reports update addProgress on the UI context, and the private AddBar properties turn it
 * into the shared status bar shown when no selection is running. StopAdd cancels addStop, and the
 * finally in RunAddAsync always disposes and clears it. A finished add leaves resultText,
 * resultRecord and resultCanEdit for the result banner.
 */
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.Library;

public sealed partial class CatalogueLibraryPageViewModel
{
    // ------------------------------------------------------------------ Add

    public bool IsAddRunning => addStop is not null;

    public bool ShowsStop => IsAddRunning;

    /// <summary>
    /// StopAdd sets addStopped, which keeps this false until the run ends.
    /// </summary>
    public bool CanStopAdd => IsAddRunning && !addStopped;

    public string StopText => addStopped
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.BarStopping)
        : Words["bar_stop"];

    /// <summary>
    /// The label follows the phase. Creating and Finishing have fixed texts, and any other phase
    /// reads as preparing.
    /// </summary>
    private string AddBarLabel
    {
        get
        {
            if (addStopped)
            {
                return services.Localiser.Text(CatalogueLibraryPageStringKeys.BarStopping);
            }
            // Before the first report Total is 0, so the expected count is used. Example: Total 0
            // and addTotal 1000 give the preparing text for 1000.
            var total = addProgress.Total > 0 ? addProgress.Total : addTotal;
            return addProgress.Phase switch
            {
                AddLibraryPhase.Creating => services.Localiser.Text(CatalogueLibraryPageStringKeys.BarCreating),
                AddLibraryPhase.Finishing => services.Localiser.Text(CatalogueLibraryPageStringKeys.BarFinishing),
                _ => services.Localiser.Plural(CatalogueLibraryPageStringKeys.BarPreparing, total,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["total"] = services.Formatter.Count(total) }),
            };
        }
    }

    /// <summary>
    /// The fraction done is clamped to 0..1, and is 0 while Total is unknown. Example: Done 250 of
    /// Total 1000 gives 0.25.
    /// </summary>
    private double AddBarValue => addProgress.Total <= 0
        ? 0d
        : Math.Clamp(addProgress.Done / (double)addProgress.Total, 0d, 1d);

    private bool AddBarIsIndeterminate => addProgress.Total <= 0;

    private string AddBarProgressText
    {
        get
        {
            if (addProgress.Total <= 0)
            {
                return string.Empty;
            }
            // While preparing, Done counts checked items. Later phases count created items, which
            // leaves out failures. Example: Done 40 and Failed 5 in Creating show 35 of Total.
            // Math.Max keeps the count at 0 if Failed ever exceeds Done.
            var checking = addProgress.Phase == AddLibraryPhase.Preparing;
            return services.Localiser.Text(checking ? CatalogueLibraryPageStringKeys.BarChecked : CatalogueLibraryPageStringKeys.BarCreated,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["done"] = services.Formatter.Count(checking ? addProgress.Done : Math.Max(0, addProgress.Done - addProgress.Failed)),
                    ["total"] = services.Formatter.Count(addProgress.Total),
                });
        }
    }

    /// <summary>
    /// The failed note comes first, then the skipped note, joined by the localised separator. Both
    /// are left out when their count is 0, which gives an empty string when neither applies.
    /// </summary>
    private string AddBarDetail
    {
        get
        {
            var parts = new List<string>(2);
            if (addProgress.Failed > 0)
            {
                parts.Add(services.Localiser.Text(CatalogueLibraryPageStringKeys.BarFailed,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["failed"] = services.Formatter.Count(addProgress.Failed) }));
            }
            if (addProgress.Skipped > 0)
            {
                parts.Add(services.Localiser.Text(CatalogueLibraryPageStringKeys.BarSkipped,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["skipped"] = services.Formatter.Count(addProgress.Skipped) }));
            }
            return string.Join(services.Localiser.Text(FindProductStringKeys.DetailSeparator), parts);
        }
    }

    /// <summary>
    /// Announces the public Bar properties, which choose between the selecting figures and the add
    /// figures.
    /// </summary>
    private void NotifyBar()
    {
        Notify(nameof(BarLabel));
        Notify(nameof(BarValue));
        Notify(nameof(BarIsIndeterminate));
        Notify(nameof(BarProgressText));
        Notify(nameof(BarDetail));
    }

    /// <summary>Forget the attempt key, so the next add is a new attempt.</summary>
    private void NewAttempt() => attemptKey = null;

    /// <summary>
    /// Everything that depends on whether an add is running, including the tick-all control through
    /// rowSelection.
    /// </summary>
    private void NotifyAdding()
    {
        Notify(nameof(IsAddRunning));
        Notify(nameof(ShowsStop));
        Notify(nameof(CanStopAdd));
        Notify(nameof(StopText));
        Notify(nameof(ShowsBarStatus));
        NotifyBar();
        Notify(nameof(CanAddSelected));
        Notify(nameof(CanAddAllResults));
        rowSelection?.Changed();
    }

    public async Task AddSelectedAsync(CancellationToken cancellationToken = default)
    {
        if (!CanAddSelected)
        {
            return;
        }
        // The oldest picks first, up to a batch; the filters still travel with the request.
        var batch = NextBatch();
        // NextBatch takes at most 1000 picks, so with more ticked the rest stay behind. This flag
        // makes ApplyAddedAsync report them.
        addLeavesTicked = selectedProducts > batch.Length;
        // Reuses the attempt key until an add runs or SelectionChanged clears it, so a retry after
        // a cancellation or an exception sends the same key.
        var attempt = attemptKey ??= Guid.NewGuid();
        // The query, source and chosen filters go with the request, restricted to items not in the
        // shop. The batch names the actual picks.
        var request = new AddAllFromLibraryRequest(
            BuildRequest(0, 1, LibraryInShopFilter.NotInShop),
            attempt, batch, null, null);
        // Cleared once the add ran, so a later press is a new attempt.
        if (await RunAddAsync(request, batch.Length, cancellationToken).ConfigureAwait(true))
        {
            NewAttempt();
        }
    }

    /// <summary>Ask the running add to stop.</summary>
    /// <remarks>
    /// The work checks its token; the states below follow at once so the stop is felt, and the
    /// closing toast still reports what landed.
    /// </remarks>
    public void StopAdd()
    {
        // Only the first press counts. A second press, or a press with no add running, does
        // nothing.
        if (addStop is null || addStopped)
        {
            return;
        }
        addStopped = true;
        addStop.Cancel();
        Notify(nameof(CanStopAdd));
        Notify(nameof(StopText));
        NotifyBar();
    }

    /// <returns><see langword="true"/> when the backend was reached and the operation ended.</returns>
    private async Task<bool> RunAddAsync(AddAllFromLibraryRequest request, int expected, CancellationToken cancellationToken)
    {
        if (IsAddRunning)
        {
            return false;
        }

        // Linked to the page lifetime and the caller's token, so Dispose also stops the add.
        addStop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        addStopped = false;
        // Reset so the bar does not show figures from the previous run.
        addProgress = default;
        addTotal = expected;
        // The previous run's result is closed, so two results are never open at once.
        DismissResult();
        NotifyAdding();

        // Created on the UI context so its reports arrive there.
        IProgress<AddLibraryProgress> progress = new Progress<AddLibraryProgress>(report =>
        {
            // Reports that arrive after the finally has cleared addStop are dropped, so a late
            // report cannot bring back a finished bar.
            if (!IsAddRunning)
            {
                return;
            }
            addProgress = report;
            NotifyBar();
        });

        // The add watches the stop token itself; the run is started regardless of it.
        var token = addStop.Token;

        try
        {
            // Task.Run gets CancellationToken.None, so the delegate always starts and cancellation
            // is left to the add through token. The request's Progress is replaced with the
            // reporter bound to the UI context.
            var delivered = await Task.Run(
                () => services.AddAll(request with { Progress = progress.Report }, token), CancellationToken.None).ConfigureAwait(true);

            // A guard refusal still counts as reaching the backend. True is returned, so the
            // caller spends its key.
            if (delivered.Verdict != GuardVerdict.Executed || delivered.Result is null)
            {
                services.Notifier.Danger(RefusalOf(delivered.Verdict));
                return true;
            }
            var outcome = delivered.Result;

            switch (outcome.Verdict)
            {
                case AddFromLibraryVerdict.NotMainComputer:
                    SetState(LibraryPageState.ClientComputer);
                    return true;
                case AddFromLibraryVerdict.Stopped:
                    // Stopped before the first group landed: said stopped, not as a failure.
                    services.Notifier.Info(Words["result_stopped_none"]);
                    return true;
                // The count is the limit plus what lies past it. Example: a limit of 1000 with 250
                // past it reports 1000 of 1250.
                case AddFromLibraryVerdict.TooMany:
                    services.Notifier.Danger(services.Localiser.Text(CatalogueLibraryPageStringKeys.ResultTooMany,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["limit"] = services.Formatter.Count(outcome.Limit),
                            ["count"] = services.Formatter.Count(outcome.Limit + outcome.PastLimit),
                        }));
                    return true;
                case AddFromLibraryVerdict.NothingAdded:
                    // NothingAdded after Stop was pressed reads as stopped rather than as nothing
                    // added.
                    services.Notifier.Danger(addStopped ? Words["result_stopped_none"] : Words["result_nothing_added"]);
                    return true;
                case AddFromLibraryVerdict.Refused:
                case AddFromLibraryVerdict.NeedsApproval:
                    services.Notifier.Info(outcome.Skipped > 0
                        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.ResultNothingMade, new Dictionary<string, string>(StringComparer.Ordinal) { ["skipped"] = services.Formatter.Count(outcome.Skipped) })
                        : Words["result_refused"]);
                    return true;
            }

            // Any verdict not handled above falls through to the full report.
            await ApplyAddedAsync(outcome, lifetime.Token).ConfigureAwait(true);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Returning false keeps the attempt key, so a retry reuses it. The message is shown
            // only when the user pressed Stop, not when the page closed.
            if (addStopped)
            {
                services.Notifier.Info(Words["result_stopped_none"]);
            }
            return false;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Nothing of the products can be undone here, so any that were made stay made.
            services.Notifier.Danger(Words["result_not_done"]);
            return false;
        }
        finally
        {
            // Always clears addStop, which ends IsAddRunning, and announces the idle state.
            addStop?.Dispose();
            addStop = null;
            addStopped = false;
            NotifyAdding();
        }
    }

    /// <summary>The whole-results add; its key is spent once the add ran.</summary>
    private async Task RunAddAllAsync(AddAllFromLibraryRequest request, int expected, CancellationToken cancellationToken)
    {
        // When the run was cancelled or threw, the key is kept, so confirming again sends the same
        // key.
        if (await RunAddAsync(request, expected, cancellationToken).ConfigureAwait(true))
        {
            addAllKey = null;
        }
    }

    // ------------------------------------------------------------------ outcome

    public string ResultText => resultText;

    public bool ShowsResult => resultText.Length > 0;

    /// <summary>Whether the last add left a record whose products can be shown.</summary>
    public bool CanShowProducts => resultRecord is not null;

    /// <summary>Whether the last add's products can be opened in bulk edit.</summary>
    public bool CanEditResultInBulk => resultCanEdit && resultRecord is not null && services.CanEditInBulk();

    /// <summary>
    /// Does nothing without a record from the last add.
    /// </summary>
    public void ShowProducts()
    {
        if (resultRecord is { } record)
        {
            services.ShowProductsOfRecord(record);
        }
    }

    /// <summary>
    /// Re-checks the same three conditions as CanEditResultInBulk rather than relying on the button
    /// state.
    /// </summary>
    public void EditResultInBulk()
    {
        if (resultCanEdit && resultRecord is { } record && services.CanEditInBulk())
        {
            services.OpenBulkEdit(record);
        }
    }

    /// <summary>
    /// Clears all three result fields together, so ShowsResult, CanShowProducts and
    /// CanEditResultInBulk all become false.
    /// </summary>
    public void DismissResult()
    {
        resultText = string.Empty;
        resultRecord = null;
        resultCanEdit = false;
        NotifyResult();
    }

    private void NotifyResult()
    {
        Notify(nameof(ResultText));
        Notify(nameof(ShowsResult));
        Notify(nameof(CanShowProducts));
        Notify(nameof(CanEditResultInBulk));
    }
}
