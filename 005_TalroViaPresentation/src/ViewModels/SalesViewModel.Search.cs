using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Time;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The cashier's sales screen: a scan-or-type entry with its product search, the cart's undo history, the overlay layers over it, and the
/// inactivity auto-lock warning.</summary>
public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    /// <summary>
    /// Rebuild changes may be raised on any thread; only the exchange from 0 to 1 schedules UI
    /// work, so a burst of progress ticks costs one dispatch.
    /// </summary>
    private void OnSearchRebuildChanged(object? sender, System.EventArgs e)
    {
        // Coalesced to one queued notification, and the notification itself is the re-read: the rebuild state is read again on the UI thread,
        // so nothing caches a stale line.
        if (Interlocked.Exchange(ref rebuildNoticeQueued, 1) == 1)
            return;
        dispatch(() =>
        {
            // The flag is cleared before rendering, not after, so a rebuild change that lands
            // while this pass runs queues another pass instead of being swallowed.
            Volatile.Write(ref rebuildNoticeQueued, 0);
            RenderSearchRebuildNotice();
            RenderBrowseNoMatchHint();
            Notify(nameof(SearchRebuildNotice));
            Notify(nameof(HasSearchRebuildNotice));
            Notify(nameof(BrowseNoMatchHint));
        });
    }
    // ── The entry and Find ──────────────────
    //
    // The preview fires on the TEXT, not the caret landing: a paste changes text without a keystroke.

    /// <summary>Called on every text change. Runs the search only for previewable text and closes the results the moment the text stops being a search.</summary>
    /// <returns>The outcome of the search when one ran.</returns>
    public ProductEntryOutcome PreviewSearch()
    {
        if (entryText.Length == 0)
        {
            bool noticeCleared = ForgetEntryNotice();
            CloseSearch();
            // CloseSearch may only close an open family and leave the results up, so the picker is
            // closed outright here to empty the screen for empty text.
            if (HasSearchResults)
            {
                Picker.Close();
                previewedText = string.Empty;
                Refresh();
            }
            else if (noticeCleared) { Refresh(); } // the notice disappears the moment its line stops being true
            return ProductEntryOutcome.Ignored; // Nothing was reported, looked up, or refused.
        }
        if (!HasPreviewableText(entryText))
        {
            // The same non-previewable text was already handled; the results showing for it are
            // left alone and only a pending search is dropped.
            if (string.Equals(previewedText, entryText, System.StringComparison.Ordinal))
            {
                CancelPendingPreview();
                return HasSearchResults ? ProductEntryOutcome.SearchOpened : ProductEntryOutcome.Ignored;
            }
            bool closedPreview = previewedText.Length > 0;
            bool closedResults = HasSearchResults;
            bool closedNotice = ForgetEntryNotice();
            previewedText = string.Empty;
            CloseSearch();
            // CloseSearch may only close an open family and leave the results up, so the picker is
            // closed outright when results still show for text that is no longer a search.
            if (HasSearchResults) { Picker.Close(); Refresh(); }
            if (closedPreview || closedNotice)
            {
                // When results were closed, CloseSearch has already refreshed, so only the cases
                // it did not render refresh here.
                if (!closedResults) { Refresh(); }
            }
            return ProductEntryOutcome.Ignored;
        }
        if (HasSearchResults && string.Equals(previewedText, entryText, System.StringComparison.Ordinal))
        {
            CancelPendingPreview();
            return ProductEntryOutcome.SearchOpened;
        }
        // While an approval is open the preview steps aside; the text stays put, so the ordinary preview paths below resume once it is answered.
        if (IsApprovalOpen)
        {
            previewedText = string.Empty;
            return ProductEntryOutcome.Ignored;
        }
        // A preview already running against the same words must not be restarted.
        string? pending = pendingPreviewText;
        // Restarting would bump the generation and throw away the running search's result for
        // identical text.
        if (pending is not null && string.Equals(pending, entryText, System.StringComparison.Ordinal))
            return ProductEntryOutcome.Ignored;
        CancelPendingPreview();
        if (searchesOffThread)
        {
            Func<ProductEntrySearch>? search = entry.PreparePreview(entryText);
            if (search is not null)
            {
                StartBackgroundPreview(entryText, search);   // The page stays interactive while it runs.
                return ProductEntryOutcome.Ignored; // No rows to announce yet.
            }
        }
        previewedText = entryText;
        ProductEntryOutcome outcome = entry.PreviewSearch(entryText);
        ShowPreview();
        return outcome;
    }

    /// <summary>Whether the typed text supports a preview at all.</summary>
    private static bool HasPreviewableText(string typed) { return TalroVia.Application.Sales.EntryText.IsPreviewable(typed); }

    private void ShowPreview()
    {
        ProductEntryFeedback submission = entry.LastSubmission;
        // A completed sale is not kept as entry feedback, so no notice from the finished sale
        // lingers under the fresh entry.
        lastEntryFeedback = submission.Outcome == ProductEntryOutcome.SaleCompleted ? ProductEntryFeedback.None : submission;
        SyncSearchResults();
        Refresh();
    }

    private void StartBackgroundPreview(string text, Func<ProductEntrySearch> search)
    {
        // Each background preview takes a new generation. The slow hint and the result both
        // compare against it, so anything that bumps the counter (a newer search, a cancel,
        // Dispose) makes older results drop themselves.
        int generation = ++searchGeneration;
        pendingPreviewText = text;
        long started = Stopwatch.GetTimestamp();
        // After 400 ms without a result the search box shows that it is still working.
        _ = Task.Delay(System.TimeSpan.FromMilliseconds(400)).ContinueWith(
            _ => dispatch(() => ShowSearchSlow(generation)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        _ = Task.Run(() =>
        {
            // The worker runs the search and prepares the picker page as well, so the UI thread only installs it.
            ProductEntrySearch? found = null;
            PickerPlan? plan = null;
            Exception? failure = null;
            // A failure is caught and carried to the UI thread as data. Nothing escapes the
            // worker, and ApplyPreviewResult logs it only when the generation is still current.
            try
            {
                found = search();
                plan = Picker.Prepare(found.Hits, found.Families, found.TotalMatches,
                    TalroVia.Application.Sales.EntryText.Parse(text).Code, 0, false);
            }
            catch (Exception caught) { failure = caught; }
            // Elapsed time is taken on the worker, before dispatch, so it measures the search and
            // page preparation only, not time spent waiting in the UI queue.
            double elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            dispatch(() => ApplyPreviewResult(generation, text, found, failure, elapsedMs, plan));
        });
    }

    private void ShowSearchSlow(int generation)
    {
        // The hint shows only for the search that armed this timer, only while it is still
        // pending, and only once.
        if (disposed || generation != searchGeneration || pendingPreviewText is null || searchSlow) return;
        searchSlow = true;
        Notify(nameof(IsSearchSlow));
        Notify(nameof(HasBrowsePanel));
    }

    private void ApplyPreviewResult(int generation, string text, ProductEntrySearch? found, Exception? failure, double elapsedMs, PickerPlan? plan = null)
    {
        // 400 ms — the same threshold as the slow-search hint.
        const double TickMs = 400;
        // The slow-search warning is logged before the generation check, so a search that was
        // overtaken is still recorded when it ran long.
        if (elapsedMs >= TickMs)
        {
            log.Write(LogLevel.Warning, "pos.search", "slow-preview", LogField.Number("elapsed_ms", (long)elapsedMs), LogField.Number("query_length", text.Length));
        }
        if (disposed || generation != searchGeneration) return;
        pendingPreviewText = null;
        EndSearchSlow();
        if (failure is not null || found is null)
        {
            log.Write(LogLevel.Error, "pos.search", "preview-failed", LogField.Text("exception", failure?.GetType().Name ?? "no-result"));
            return;
        }
        // The result is dropped without showing when the entry text has moved on, or an approval
        // or capture opened while the worker ran; previewedText stays as it was, so the next text
        // change previews again.
        if (!string.Equals(entryText, text, System.StringComparison.Ordinal) || IsApprovalOpen || IsCaptureOpen) return;
        previewedText = text;
        entry.ApplyPreview(text, found);
        // The prepared page lives only for this ShowPreview call. It is paired with the exact hit
        // list it was built from, and SyncSearchResults uses it only if that same list instance is
        // still the entry's results.
        preparedPlan = plan is not null ? (found.Hits, plan) : null;
        ShowPreview();
        preparedPlan = null;
    }

    // Invalidates any preview still running in the background, so its result is dropped when it arrives.
    private bool CancelPendingPreview()
    {
        ++searchGeneration;
        pendingPreviewText = null;
        basketEnding = false;
        return EndSearchSlow();
    }

    private bool EndSearchSlow()
    {
        if (!searchSlow) return false;
        searchSlow = false;
        Notify(nameof(IsSearchSlow));
        Notify(nameof(HasBrowsePanel));
        return true;
    }

    /// <summary>Pick a search result (Enter on it) and put the row in the cart.</summary>
    /// <returns>The outcome; the entry is cleared when the result is <see cref="ProductEntryOutcome.Added"/>.</returns>
    public ProductEntryOutcome Pick(Guid productUid)
    {
        // Cancelled first so a background result arriving after the pick cannot replace the
        // results the pick works from.
        CancelPendingPreview();
        // A tile the picker handles itself puts nothing into the cart.
        if (Picker.Activate(productUid)) return ProductEntryOutcome.SearchOpened;

        // A hit that carries a device code answers by that code, through the same path as a scanned code.
        if (Picker.Find(productUid) is { DeviceCode.Length: > 0 } parent) return SubmitCode(parent.DeviceCode);

        // Read BEFORE AddSearchResult, which can change the picker's results.
        string words = Picker.TypedOptionWords(productUid);
        ProductEntryOutcome outcome = Picker.Find(productUid) is { } hit
            ? entry.AddSearchResult(hit.Uid, hit.Pack?.LevelUid)      // The pack under the tile.
            : entry.AddSearchResult(productUid);
        lastEntryFeedback = entry.LastSubmission;
        bool refusedRowRecorded = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        if (outcome == ProductEntryOutcome.Added || refusedRowRecorded) entryText = string.Empty; // A committed row empties the entry; so does the refusal that leaves one.
        ReportEntry(outcome);
        SyncSearchResults();
        SyncCounterPrompts();
        if (outcome == ProductEntryOutcome.AwaitingInput && words.Length > 0) NarrowVariantChoicesTo(words);
        previewedText = entryText;
        Refresh();
        RequestEntryFocus(); // The picked row moves the caret out of the box; put it back.
        BeginNegativeStockApprovalIfRefused();
        SayPackRefusal();
        return outcome;
    }

    /// <summary>Moves the highlight through the results. A no-op with nothing to move between.</summary>
    /// <returns><see langword="true"/> when the search was showing and the move applied; <see langword="false"/> when there was nothing to move between
    /// and the page may scroll as it always has.</returns>
    public bool MoveSearchSelection(int delta)
    {
        if (!HasSearchResults) return false;
        Picker.Move(delta);
        return true;
    }

    /// <summary>Closes the results (Escape); any live search step is discarded.</summary>
    /// <returns>Whether the press was spent here.</returns>
    public bool CloseSearch()
    {
        bool pending = CancelPendingPreview();
        if (HasBrowseNoMatchHint)
        {
            entryText = string.Empty; previewedText = string.Empty; Refresh(); RequestEntryFocus(); return true;
        }
        // An entry notice may be on screen with no results: Escape clears it together with the entry.
        if (!HasSearchResults && ForgetEntryNotice())
        {
            entryText = string.Empty; previewedText = string.Empty; Refresh(); RequestEntryFocus(); return true;
        }
        // With no results, Escape counts as spent only when it cleared a showing slow-search hint.
        if (!HasSearchResults) return pending;
        // An open family closes first, not the whole results.
        if (Picker.CloseSelectedFamily()) return true;
        Picker.Close();
        previewedText = string.Empty;
        Refresh();
        RequestEntryFocus(); // The results close to get out of the way, then return the cashier to the entry.
        return true;
    }

    private void RepriceOpenSearch()
    {
        if (!HasSearchResults || entryText.Length == 0) return;
        // The same text completes again, and the selection is reconciled against the new figures.
        repriceText = entryText;
        // Clearing previewedText makes the preview run again for the unchanged text.
        previewedText = string.Empty;
        PreviewSearch();
    }

    // ── Undo ──────────────────────────────────

    /// <summary>Undoes the last staged cart action — a line edit or remove, or a clear-cart (which restores the whole sale: its lines AND its customer).</summary>
    public UndoResult Undo()
    {
        UndoResult result = undo.Undo(cart);
        Refresh();
        return result;
    }

    public void RecordUndoable(ICartUndoEntry undoEntry) => undo.Push(undoEntry);

    public void ResetUndoHistory() => undo.Clear();

    /// <summary>Records the whole-cart clear — so undo restores every line AND the customer, because <see cref="ClearCartUndoEntry"/> captures the cart before
    /// clearing — then clears and snaps the customer back to anonymous. Called once the clear is confirmed, so a refused clear leaves the history
    /// untouched.</summary>
    public void ClearCartConfirmed()
    {
        // The snapshot is pushed before the clear, so undo restores the lines and customer as they
        // were.
        undo.Push(new ClearCartUndoEntry(cart.Capture()));
        cart.Clear();
        ResetCustomerToAnonymous();
        Refresh();
    }

    public void OpenOverlay(SalesOverlayKind kind)
    {
        layers.Open(kind);
        Refresh();
    }

    /// <summary>Whether a keystroke arriving right after a step change is to be dropped.</summary>
    public bool ShouldDiscardKeystroke() => stepGate?.Suppresses() ?? false;

    public void WatchForInactivity(Func<MonotonicReading> now)
    {
        ArgumentNullException.ThrowIfNull(now);
        monotonicNow = now;
        // The idle clock starts at the moment watching begins, not at some earlier reading.
        lastActivity = now();
        stepGate = new StepTransitionGate(now, TimeSpan.FromMilliseconds(Timing.StepSuppressionMs));
    }

    public void NoteActivity()
    {
        Func<MonotonicReading>? now = monotonicNow;
        // Before WatchForInactivity runs, activity is not recorded.
        if (now is not null) lastActivity = now();
    }

    public string ToastAutoLockWarning => autoLockWarning;

    public bool HasToastAutoLockWarning => autoLockWarning.Length > 0;

    /// <summary>Decides whether the till locks for inactivity, and shows the countdown warning while the lock is near. An overlay that blocks the
    /// auto-lock, or a till already locked, counts as activity.</summary>
    public InactivityVerdict EvaluateAutoLock(long timeoutMinutes, bool alreadyLocked = false)
    {
        SalesOverlayKind? top = layers.Top;
        bool overlayBlocks = top.HasValue && SalesOverlayLocking.BlocksAutoLock(top.Value);
        // While a blocking overlay is on top, or the till is locked, the idle time keeps
        // resetting, so the countdown starts afresh once it goes.
        if (overlayBlocks || alreadyLocked) NoteActivity();
        Func<MonotonicReading>? now = monotonicNow;
        TimeSpan? idle = now is null ? null : InactivityWatch.Since(now(), lastActivity);
        InactivityVerdict verdict = InactivityWatch.Decide(idle, timeoutMinutes, overlayBlocks, alreadyLocked);
        // The seconds are rounded up and never shown below 1: 0.2 s remaining shows 1, 59.1 s
        // shows 60, and 0 s still shows 1.
        string warning = verdict == InactivityVerdict.Warn
            ? Localiser.Text(SalesEntryStringKeys.AutoLockWarning, new Dictionary<string, string?>(StringComparer.Ordinal)
            {
                ["seconds"] = Math.Max(1, (int)Math.Ceiling(InactivityWatch.Remaining(idle, timeoutMinutes).TotalSeconds)).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            })
            : string.Empty;
        // A toast is raised only when the text changes, so it fires once per shown second. The
        // change back to empty raises one too, which carries empty text.
        if (!string.Equals(warning, autoLockWarning, System.StringComparison.Ordinal))
        {
            autoLockWarning = warning;
            Refresh();
            ToastRaised?.Invoke(this, new SalesToastMessage(SalesToastKind.AutoLockWarning, warning, StatusAlertSeverity.Warning, true));
        }
        return verdict;
    }

    public void RefreshFromCart() => Refresh();

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        cart.Changed -= OnCartChanged;
        // Bumping the generation makes any in-flight preview or slow hint discard itself;
        // ApplyPreviewResult also checks disposed.
        searchGeneration++;
        if (searchRebuild is not null) { searchRebuild.Changed -= OnSearchRebuildChanged; }
        DetachFindProduct();
        ClosePayment(true);
    }

    private void RenderBrowseNoMatchHint()
    {
        // While the index is rebuilding, an empty result says so instead of claiming nothing
        // matches.
        BrowseNoMatchHint = IsRebuildingEmptyState ? Localiser.Text(SearchRebuildStringKeys.NothingMatched) : Localiser.Text(SalesBrowseStringKeys.NoMatch);
    }
    private void RenderSearchRebuildNotice()
    {
        var state = searchRebuild;
        if (state is null)
        {
            SearchRebuildNotice = string.Empty;
            return;
        }
        if (state.IsRunning)
        {
            SearchReindexProgress progress = state.Progress;
            // The plural form is chosen by the total, and the numbers are formatted with the
            // invariant culture.
            SearchRebuildNotice = Localiser.Plural(SearchRebuildStringKeys.Disclosure, progress.Total, new Dictionary<string, string?>
            {
                ["done"] = progress.Done.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["total"] = progress.Total.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        else
        {
            // A finished rebuild shows nothing unless it failed, in which case the failure notice
            // stays.
            SearchRebuildNotice = state.Failed ? Localiser.Text(SearchRebuildStringKeys.Failed) : string.Empty;
        }
    }

    private void ClearEntryNoticeAction()
    {
        // Returns early when there is nothing to clear, so no property notifications are raised.
        if (entryNoticeAction is null && EntryNoticeActionLabel.Length == 0) return;
        entryNoticeAction = null;
        EntryNoticeActionLabel = string.Empty;
        Notify(nameof(EntryNoticeActionLabel));
        Notify(nameof(HasEntryNoticeAction));
    }

    /// <summary>Drops the open offer or internal note under the entry, together with its action.</summary>
    private bool ForgetEntryNotice()
    {
        // Returns whether a notice was actually dropped, so callers refresh only when the screen
        // changed.
        if (!HasUnresolvedOffer && !HasUnresolvedInternalNote) return false;
        // The notice and the refusal record are forgotten together.
        lastEntryFeedback = ProductEntryFeedback.None;
        UnresolvedOffer = string.Empty; UnresolvedInternalNote = string.Empty;
        ClearEntryNoticeAction();
        return true;
    }

    /// <summary>Shows the entry's current results in the picker. A page prepared off-thread for these exact results is installed as it is, unless a
    /// reprice of the same text asks for the selection to be reconciled against the new figures.</summary>
    private void SyncSearchResults()
    {
        bool repricing = repriceText is not null && string.Equals(repriceText, entryText, System.StringComparison.Ordinal);
        repriceText = null;
        // A reference comparison, not content equality: the plan was built for one list instance,
        // and any newer results object rebuilds the page.
        if (!repricing && preparedPlan is { } plan && ReferenceEquals(plan.Item1, entry.SearchResults))
        {
            // The prepared plan answers the page; show the already-built page.
            Picker.Show(plan.Item2, false);
            return;
        }
        Picker.Show(entry.SearchResults, 0, repricing, entry.SearchFamilies, entry.SearchTotalMatches,
            TalroVia.Application.Sales.EntryText.Parse(entryText).Code);
        // No Refresh() here: the caller owns its own render.
    }

    public event System.EventHandler<FindProductRequestedEventArgs>? FindProductRequested
    {
        // The picker's "see all" appears only while someone handles the find request, and it
        // updates as handlers are added or removed.
        add { findProductRequested += value; Picker.SeeAllEnabled = findProductRequested is not null; }
        remove { findProductRequested -= value; Picker.SeeAllEnabled = findProductRequested is not null; }
    }

    /// <summary>Raise the "Find this product" request with the code parsed from the entry. Returns whether the request was raised; a
    /// <see langword="false"/> return means no handler is wired to act on it.</summary>
    public bool RequestFindProduct()
    {
        // A local copy of the handler, so a handler removed between the check and the call is not
        // invoked as null.
        var handler = findProductRequested;
        if (handler is null) return false;
        handler(this, new FindProductRequestedEventArgs(TalroVia.Application.Sales.EntryText.Parse(entryText).Code));
        return true;
    }

    /// <summary>Opens the highlighted matching-products family — the complete variant list for one level — without touching the entry. A no-op when
    /// there are no results.</summary>
    /// <returns>Whether the family opened.</returns>
    public bool OpenSearchFamily() => HasSearchResults && Picker.OpenSelectedFamily();

    /// <summary>Closes the open family and returns to the first-level results below it. A no-op outside an open family.</summary>
    /// <returns>Whether the family closed — see <see cref="OpenSearchFamily"/>.</returns>
    public bool CloseSearchFamily() => HasSearchResults && Picker.CloseSelectedFamily();

}
