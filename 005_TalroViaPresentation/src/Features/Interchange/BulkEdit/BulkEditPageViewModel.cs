namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

/// <summary>
/// What the page is doing. Three screens; the page shows one at a time.
/// </summary>
public enum BulkEditStep
{
    /// <summary>Choosing what to edit.</summary>
    Choose,

    /// <summary>Making changes.</summary>
    Grid,

    /// <summary>Settling refusals and writing.</summary>
    Review,
}

/// <summary>
/// The whole bulk edit screen: choose, edit, review, in one page on one route, so a move
/// between the steps keeps the screen alive instead of rebuilding it.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class BulkEditPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource, IHidesMenus, IDisposable
{
    private readonly BulkEditPageServices services;
    private readonly BulkEditDraftStore drafts;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly StepEndingOnLeave stepEnding = new();
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource shownLifetime = new();
    private BulkEditIntent? intent;
    private BulkEditLockedSet? locked;
    private bool lockedByIntent;
    private bool lockedFilterRead;
    private IReadOnlySet<Guid>? viewFilterUids;
    private string viewFilterWords = string.Empty;
    private IDisposable? leaveRegistration;

    public BulkEditPageViewModel(BulkEditPageServices services, BulkEditGridViewModel grid, BulkEditDraftStore drafts, ILocaliser localiser, IValueFormatter formatter, BulkEditIntent? intent = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.services = services;
        this.drafts = drafts;
        this.localiser = localiser;
        this.formatter = formatter;
        this.intent = intent;
        lockedByIntent = intent?.IsLocked == true;
        this.Grid = grid;
        this.PageKeys = new PageKeys(
            localiser,
            "bulk-edit",
            SalesCommand.BulkEditMenus,
            SalesCommand.BulkEditFillDown,
            SalesCommand.BulkEditCopy,
            SalesCommand.BulkEditPaste,
            SalesCommand.BulkEditUndo,
            SalesCommand.BulkEditRedo,
            SalesCommand.BulkEditChangeSelected,
            SalesCommand.BulkEditNextRefusal,
            SalesCommand.PageSave,
            SalesCommand.PageFind,
            SalesCommand.PageSaveAndAdd);
        this.Choose = new BulkEditChooseModel(localiser, formatter, services);
        this.Review = new BulkEditReviewModel(localiser, formatter, grid, services);
        this.History = new BulkEditHistoryModel(localiser, formatter, grid, services, this.AskAsync);
        this.Grid.Changed += this.OnGridChanged;
        this.Grid.FiltersRequested += this.OnFiltersRequested;
        this.Choose.SourcesChanged += this.OnChooseChanged;
        this.Review.Answered += this.OnReviewAnswered;
        this.Review.GoToRequested += this.OnReviewGoTo;
        this.History.Undone += this.OnHistoryUndone;
        this.History.PropertyChanged += this.OnHistoryProperty;
        this.Resolve();
    }

    public PageApprovals Approvals { get; } = new();

    /// <summary>The page's keys, localised, for the strip.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The grid the whole page edits. Built at startup because the page builds once.</summary>
    public BulkEditGridViewModel Grid { get; }

    /// <summary>The screen where the shop decides what it holds.</summary>
    public BulkEditChooseModel Choose { get; }

    /// <summary>The screen where the shop settles what it refuses.</summary>
    public BulkEditReviewModel Review { get; }

    /// <summary>The drawer that lists what a save wrote.</summary>
    public BulkEditHistoryModel History { get; }

    /// <summary>The screen the page is showing.</summary>
    public BulkEditStep Step => this.step;

    /// <summary>True when the source step is showing.</summary>
    public bool IsChoose => this.step == BulkEditStep.Choose;

    /// <summary>True when the grid is showing.</summary>
    public bool IsGrid => this.step == BulkEditStep.Grid;

    /// <summary>True when review is showing.</summary>
    public bool IsReview => this.step == BulkEditStep.Review;

    /// <summary>True on the grid and review screens, and on a locked scope's chooser.</summary>
    public bool HasTopBar => this.step != BulkEditStep.Choose || this.IsLockedChoose;

    /// <summary>True when a locked scope's chooser shows over a loaded grid.</summary>
    public bool IsLockedChoose => this.locked is not null && this.step == BulkEditStep.Choose && this.Grid.Set is not null;

    /// <summary>True on review and on a locked scope's chooser.</summary>
    public bool ShowsBackBar => this.IsReview || this.IsLockedChoose;

    /// <summary>True while the grid owns the keyboard.</summary>
    public bool HidesMenus => this.step == BulkEditStep.Grid;

    /// <inheritdoc />
    public event EventHandler? HidesMenusChanged;

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.ProductsBulkEdit;

    /// <summary>What the shop is editing, kept in each step's title so the shop always knows.</summary>
    public string SourceChip => this.locked is null
        ? this.localiser.Plural(BulkEditPageStringKeys.PageSourceChip, this.Grid.Set?.Rows.Count ?? 0, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = this.Grid.SourceSummary,
            ["count"] = this.formatter.Count(this.Grid.Set?.Rows.Count ?? 0),
        })
        : this.localiser.Text(BulkEditScopeStringKeys.Banner, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = this.locked.Title,
            ["count"] = this.formatter.Count(this.locked.ProductUids.Count),
        });

    /// <summary>True when a scope is locked, or an intent will lock one.</summary>
    public bool IsLocked => this.locked is not null || this.lockedByIntent;

    /// <summary>True when the locked scope holds products with no price.</summary>
    public bool HasUnpriced => this.locked is not null && this.Grid.UnpricedCount > 0;

    public string UnpricedText => this.localiser.Plural(
        BulkEditScopeStringKeys.Unpriced,
        this.Grid.UnpricedCount,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.UnpricedCount) });

    /// <summary>True when the page was given a way to open the bulk create page.</summary>
    public bool HasBulkCreate => this.services.OpenBulkCreate is not null;

    /// <summary>Opens the bulk create page.</summary>
    public void OpenBulkCreate() => this.services.OpenBulkCreate?.Invoke();

    public string ReviewTitle => this.localiser.Text(BulkEditPageStringKeys.PageTitleReview);

    public string PendingText => this.localiser.Plural(
        BulkEditPageStringKeys.PagePending,
        this.Grid.ChangeCount,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = this.formatter.Count(this.Grid.ChangeCount),
            ["products"] = this.localiser.Plural(BulkEditPageStringKeys.PagePendingProducts, this.Grid.ProductCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ProductCount) }),
        });

    public bool HasChanges => this.Grid.HasChanges;

    public bool NoChanges => !this.Grid.HasChanges;

    public string RefusedText => this.localiser.Plural(
        BulkEditPageStringKeys.PageRefused,
        this.Grid.RefusalCount,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.RefusalCount) });

    public bool HasRefusals => this.Grid.RefusalCount > 0;

    public string SettleText => this.localiser.Plural(
        BulkEditPageStringKeys.PageSettle,
        this.Review.UnsettledCount,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Review.UnsettledCount) });

    public string SaveText => this.localiser.Plural(
        BulkEditPageStringKeys.PageSave,
        this.Review.ChangeCount,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Review.ChangeCount) });

    /// <summary>True when the save button can write.</summary>
    public bool CanSave => this.step == BulkEditStep.Review && !this.isSaving && this.Review.IsSettled && this.Review.ChangeCount > 0;

    /// <summary>True while a save is being written.</summary>
    public bool IsSaving => this.isSaving;

    /// <summary>True when the Grid bar's button can open the review screen.</summary>
    public bool CanReview => this.step == BulkEditStep.Grid && this.Grid.HasChanges && !this.isOpening;

    /// <summary>True when the Grid bar offers to drop the changes.</summary>
    public bool CanDiscard => this.step == BulkEditStep.Grid && this.Grid.HasChanges;

    /// <summary>True while products are being read for the grid.</summary>
    public bool IsOpening => this.isOpening;

    /// <summary>True when there is an unfinished edit to offer back. The offer never opens itself.</summary>
    public bool HasDraftOffer => this.offeredDraft is not null && this.IsChoose;

    /// <summary>What the offered draft covers and when it was kept, for the choose step.</summary>
    public string DraftOfferText => this.offeredDraft is null
        ? string.Empty
        : this.localiser.Plural(
            BulkEditPageStringKeys.PageDraft,
            this.offeredDraft.ChangeCount,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = this.formatter.Count(this.offeredDraft.ChangeCount),
                ["time"] = this.formatter.DateAndTime(this.offeredDraft.SavedAt),
            });

    /// <summary>True until a long absence has cleared this step.</summary>
    public bool MayBeShownAgain => this.stepEnding.MayBeShownAgain;

    /// <summary>The page's words, read once per culture so the view stays thin.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The key that opens the menus drawer, for the page's help keys.</summary>
    public string MenusKey { get; private set; } = string.Empty;

    /// <summary>The key that opens review, for the page's help keys.</summary>
    public string ReviewKey { get; private set; } = string.Empty;

    /// <summary>The key that closes a dialog or goes back, for the page's help keys.</summary>
    public string BackKey { get; private set; } = string.Empty;

    /// <summary>
    /// Loads what there is to offer and reads each picker. Called once the page shows.
    /// An intent given to the page opens its scope or its selection straight away.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The page builds once and is kept alive between showings, so only the first call does the
        // load. A later call returns at once, even if the first one failed.
        if (this.loaded)
        {
            return;
        }

        this.loaded = true;
        try
        {
            await this.services.PrepareColumns().ConfigureAwait(true);
            if (this.services.ShopType is { } readShopType)
            {
                // Reading the shop type runs off the UI thread, and its result is set on the grid
                // before any set loads.
                this.Grid.StartingBusinessType = await Task.Run(readShopType, cancellationToken).ConfigureAwait(true);
            }

            if (this.intent is { IsLocked: true } lockedIntent)
            {
                // The intent is cleared before it is acted on, so a failure or cancellation cannot
                // replay it on a later load.
                this.intent = null;
                await this.OpenLockedAsync(lockedIntent, cancellationToken).ConfigureAwait(true);
            }
            else if (this.intent is { } pending)
            {
                this.intent = null;
                await this.Choose.RefreshAsync(cancellationToken).ConfigureAwait(true);
                // A plain intent fills the chooser as if the shop had picked it, then opens that
                // choice. The chooser is refreshed first so the take has its sources to match
                // against.
                await this.Choose.TakeAsync(pending).ConfigureAwait(true);
                await this.OpenAsync(cancellationToken).ConfigureAwait(true);
            }
            else
            {
                await this.Choose.RefreshAsync(cancellationToken).ConfigureAwait(true);
                // A draft is offered only when no intent was given. An intent opens its own choice
                // instead of an old edit.
                await this.OfferDraftAsync(cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
    }

    /// <summary>
    /// Reads the choosers again the moment the shop comes back. Coming and going keeps the
    /// view alive, so nothing else would notice a change made while the page was away.
    /// </summary>
    public void OnShown(bool firstTime)
    {
        // ??= registers once per showing. OnHidden disposes the registration and clears it, so the
        // next showing registers again.
        this.leaveRegistration ??= this.services.DraftLeave?.Register(this);
        if (this.locked is not null)
        {
            // The locked grid is read again on a return only if an idle hide released it. Any read
            // already running is left alone.
            if (!firstTime && this.Grid.Set is null && !this.isOpening)
            {
                _ = KeptPageRefresh.RunAsync(() => this.ReopenLockedAsync(this.lifetime.Token));
            }

            return;
        }

        // The chooser is refreshed right away only if it is showing. Otherwise it is marked stale,
        // and ChangeSource refreshes it when the shop goes back to it.
        if (!firstTime && this.step == BulkEditStep.Choose)
        {
            _ = KeptPageRefresh.RunAsync(() => this.Choose.RefreshAsync(this.lifetime.Token));
            return;
        }

        if (!firstTime)
        {
            this.chooserStale = true;
        }
    }

    private void EndShownLifetime()
    {
        // The new source is installed before the old one is cancelled. Anything that links to
        // shownLifetime after this point joins the new showing and is not cancelled with the old
        // one.
        CancellationTokenSource ending = this.shownLifetime;
        this.shownLifetime = new CancellationTokenSource();
        ending.Cancel();
        ending.Dispose();
    }

    private CancellationTokenSource LinkedToShown(CancellationToken cancellationToken) =>
        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.shownLifetime.Token, this.lifetime.Token);

    /// <summary>Gives back the loaded grid when nothing is pending.</summary>
    private void ReleaseIfIdle()
    {
        // The grid is released only when nothing is running, nothing is unsaved, and a set is
        // loaded. The check is repeated here because ChangeSource calls this method directly.
        if (this.isSaving || this.isOpening || this.Grid.HasChanges || this.Grid.Set is null)
        {
            return;
        }

        this.Grid.Release();
        this.Review.Release();
    }

    /// <summary>The shop moved to another screen. The grid stays loaded so the shop can come straight back.</summary>
    public void OnHidden()
    {
        this.leaveRegistration?.Dispose();
        this.leaveRegistration = null;
        // The step-ending helper is given the saving flag, and the callback runs only when it
        // decides to end the step. This work does not run on every hide.
        this.stepEnding.Hidden(this.isSaving, () =>
        {
            this.History.Close();
            this.EndShownLifetime();
            // A hide while changes are pending keeps the grid and its step, so the shop returns to
            // the same edit. Only an idle unlocked page falls back to the chooser.
            if (!this.isSaving && !this.isOpening && !this.Grid.HasChanges && this.Grid.Set is not null)
            {
                this.ReleaseIfIdle();
                if (this.locked is null)
                {
                    this.SetStep(BulkEditStep.Choose);
                }
            }
        });
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        // The lifetime is cancelled before it is disposed, so work tied to its token stops rather
        // than reading a disposed source. Handlers are unhooked so the children no longer call
        // into this page.
        this.lifetime.Cancel();
        this.lifetime.Dispose();
        this.shownLifetime.Dispose();
        this.leaveRegistration?.Dispose();
        this.leaveRegistration = null;
        this.Grid.Changed -= this.OnGridChanged;
        this.Grid.FiltersRequested -= this.OnFiltersRequested;
        this.Choose.SourcesChanged -= this.OnChooseChanged;
        this.Review.Answered -= this.OnReviewAnswered;
        this.Review.GoToRequested -= this.OnReviewGoTo;
        this.History.Undone -= this.OnHistoryUndone;
        this.History.PropertyChanged -= this.OnHistoryProperty;
    }

    private bool disposed;
    private bool isOpening;
    private bool isSaving;
    private BulkEditStep step;
    private BulkEditDraft? offeredDraft;
    private bool loaded;
    private bool chooserStale;
    private Func<string, Task>? writeClipboard;
    private Func<Task<string>>? readClipboard;

    /// <summary>The one thing clipboard copy and paste cannot reach. Set when the shell builds the page.</summary>
    public void AttachClipboard(Func<string, Task> write, Func<Task<string>> read)
    {
        this.writeClipboard = write;
        this.readClipboard = read;
    }

    /// <summary>Puts the caret in the find box. Raised when the shop asks for find.</summary>
    public event EventHandler? FocusFindRequested;

    /// <summary>Moves from choose to grid with the chosen products.</summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // The chosen uids are read before the opening check. An empty choice returns before any
        // flag is set, and so does a second open while one is running.
        IReadOnlyList<Guid> uids = this.Choose.ProductUids();
        if (uids.Count == 0 || this.isOpening)
        {
            return;
        }

        // On a locked scope the chooser does not load a new set. It narrows the view of the loaded
        // list with a filter, and the lock stays as it is.
        if (this.locked is not null)
        {
            this.ApplyChosenViewFilter(uids);
            return;
        }

        this.SetOpening(true);
        using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
        CancellationToken token = linked.Token;
        try
        {
            BulkEditSet set = await Task.Run(
                () =>
                {
                    token.ThrowIfCancellationRequested();
                    return this.services.Query.Load(uids, null);
                },
                token).ConfigureAwait(true);
            // The token is checked again after the read, because Task.Run may finish its work
            // after cancellation was asked for. A cancelled open must not replace the grid.
            token.ThrowIfCancellationRequested();

            // Changes already made on products the new set lacks would be lost; the shop
            // is asked before that happens.
            BulkEditDraft? waiting = this.Grid.BuildDraft();
            if (waiting is not null)
            {
                // Both price and stock changes are counted against the new set's products. For
                // example, with 5 changes where 2 name products outside the new set, the shop is
                // asked about 2.
                HashSet<Guid> kept = new(set.Rows.Select(row => row.ProductUid));
                int lost = waiting.Changes.Count(change => !kept.Contains(change.Product))
                         + waiting.Stock.Count(change => !kept.Contains(change.Product));
                if (lost > 0 && !await this.AskAsync(this.localiser.Text(BulkEditPageStringKeys.PageDropTitle), this.localiser.Plural(BulkEditPageStringKeys.PageDropText, lost, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(lost) }), this.localiser.Text(BulkEditPageStringKeys.PageDropConfirm)).ConfigureAwait(true))
                {
                    return;
                }
            }

            // The draft is built before the load and restored after it, so changes on products
            // kept in the new set carry over. Changes on dropped products are the ones the shop
            // agreed to lose.
            this.Grid.Load(set, this.Choose.Summary);
            if (waiting is not null)
            {
                this.Grid.RestoreDraft(waiting);
            }

            // Opening a set drops any draft offer, because the grid now holds the working edit.
            this.offeredDraft = null;
            this.SetStep(BulkEditStep.Grid);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
        finally
        {
            this.SetOpening(false);
        }
    }

    /// <summary>Goes back to the pickers. The grid stays loaded so coming straight back wastes nothing.</summary>
    public void ChangeSource()
    {
        // A locked scope is never left silently. Leaving may ask about changes, keep a draft and
        // read the choosers again, so it runs as observed async work.
        if (this.locked is not null)
        {
            // A locked scope asks before it is left.
            _ = this.LeaveLockedObservedAsync();
            return;
        }

        this.SetStep(BulkEditStep.Choose);
        // The step is set to Choose before ReleaseIfIdle, so a release happens only once the grid
        // is no longer showing.
        this.ReleaseIfIdle();
        if (this.chooserStale)
        {
            this.chooserStale = false;
            _ = KeptPageRefresh.RunAsync(() => this.Choose.RefreshAsync(this.lifetime.Token));
        }
    }

    /// <summary>Returns from review to the grid. Nothing the shop typed is lost.</summary>
    public void BackToGrid() => this.SetStep(BulkEditStep.Grid);

    /// <summary>Opens the review screen: settles ties and stale refusals.</summary>
    public async Task ReviewAsync(CancellationToken cancellationToken = default)
    {
        // Review opens only from the grid. A second request while already on review is ignored.
        if (this.step != BulkEditStep.Grid)
        {
            return;
        }

        if (!this.Grid.HasChanges)
        {
            this.services.Notifier.Info(this.localiser.Text(BulkEditPageStringKeys.PageNothingToSave));
            return;
        }

        // Server refusals from an earlier attempt are cleared before the screen is re-entered, so
        // they are not shown against changes that may since have been edited.
        this.Review.ResetServerRefusals();
        this.SetStep(BulkEditStep.Review);
        using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
        try
        {
            await this.Review.EnterAsync(linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }

        // The bindings are raised even after a failure or cancellation, because the step has
        // already moved to review.
        this.RaiseReviewChanged();
    }

    /// <summary>Toggles the main menus drawer.</summary>
    public void ToggleMenus() => this.services.ToggleMenus();

    /// <summary>Opens the save history drawer.</summary>
    public Task OpenHistoryAsync() => this.History.OpenAsync(this.lifetime.Token);

    /// <summary>Drops the unsaved changes and the grid, after the shop confirms.</summary>
    public async Task DiscardAsync()
    {
        if (!this.Grid.HasChanges)
        {
            return;
        }

        // Returns to the grid only after a confirmed discard on review. Review has nothing to show
        // once the changes are gone.
        if (await this.AskAsync(this.localiser.Text(BulkEditPageStringKeys.PageDiscardTitle), this.DiscardText(), this.localiser.Text(BulkEditPageStringKeys.PageDiscardConfirm)).ConfigureAwait(true))
        {
            this.Grid.Discard();
            if (this.step == BulkEditStep.Review)
            {
                this.SetStep(BulkEditStep.Grid);
            }
        }
    }

    private string DiscardText() => this.localiser.Text(
        BulkEditPageStringKeys.PageDiscardText,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["changes"] = this.localiser.Plural(BulkEditPageStringKeys.ReviewChanges, this.Grid.ChangeCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ChangeCount) }),
            ["products"] = this.localiser.Plural(BulkEditPageStringKeys.PagePendingProducts, this.Grid.ProductCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ProductCount) }),
        });

    private void SetStep(BulkEditStep next)
    {
        // Setting the same step again raises nothing. Other steps raise every property with an
        // empty name, because most of the page's flags depend on the step.
        if (this.step == next)
        {
            return;
        }

        bool before = this.HidesMenus;
        this.step = next;
        this.Notify(string.Empty);
        // HidesMenusChanged is raised only when the grid is entered or left.
        if (before != this.HidesMenus)
        {
            this.HidesMenusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetOpening(bool value)
    {
        this.isOpening = value;
        this.Notify(nameof(this.IsOpening));
        this.Notify(nameof(this.CanReview));
    }

    private async Task OfferDraftAsync(CancellationToken cancellationToken)
    {
        // A draft is never offered over changes already on the grid.
        if (this.Grid.HasChanges)
        {
            return;
        }

        using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
        CancellationToken token = linked.Token;
        BulkEditDraft? draft = await Task.Run(this.drafts.TryRead, token).ConfigureAwait(true);

        // A save that landed but was never cleared leaves the same draft and the same
        // SaveKey. The History index knows that key; when it answers, the draft is
        // cleared quietly instead of being offered a second time.
        if (draft?.SaveKey is { } saveKey && await Task.Run(() => this.services.History.SavedAtOf(saveKey), token).ConfigureAwait(true) is { } savedAt)
        {
            this.drafts.Clear();
            draft = null;
            this.services.Notifier.Info(this.localiser.Text(BulkEditPageStringKeys.PageDraftAlreadySaved, new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = this.formatter.DateAndTime(savedAt) }));
        }

        // A draft with no changes is never offered.
        this.offeredDraft = draft is { ChangeCount: > 0 } ? draft : null;
        this.Notify(nameof(this.HasDraftOffer));
        this.Notify(nameof(this.DraftOfferText));
    }

    /// <summary>Reopens the offered draft and puts its changes back on the grid.</summary>
    public async Task OpenDraftAsync(CancellationToken cancellationToken = default)
    {
        BulkEditDraft? draft = this.offeredDraft;
        if (draft is null || this.isOpening)
        {
            return;
        }

        // A draft kept for a locked scope reopens as that scope, so its lock key and title come
        // back with it.
        if (draft.LockKey is not null)
        {
            await this.OpenLockedFromDraftAsync(draft, cancellationToken).ConfigureAwait(true);
            return;
        }

        this.SetOpening(true);
        using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
        CancellationToken token = linked.Token;
        try
        {
            BulkEditSet set = await Task.Run(
                () =>
                {
                    token.ThrowIfCancellationRequested();
                    // The draft reloads at its own location, not the current one, so its changes
                    // line up with the rows they were made on.
                    return this.services.Query.Load(draft.ProductUids, draft.LocationUid);
                },
                token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();

            this.Grid.Load(set, draft.SourceSummary);
            // RestoreDraft returns how many changes found their place. For example, a draft of 12
            // that restores 10 warns of 2 lost.
            int lost = draft.ChangeCount - this.Grid.RestoreDraft(draft);
            this.offeredDraft = null;
            this.SetStep(BulkEditStep.Grid);
            if (lost > 0)
            {
                this.services.Notifier.Warning(this.localiser.Plural(BulkEditPageStringKeys.PageDraftLost, lost, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(lost) }));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
        finally
        {
            this.SetOpening(false);
        }
    }

    /// <summary>Clears the kept draft. The offer drops at once.</summary>
    public void DiscardDraft()
    {
        this.drafts.Clear();
        this.offeredDraft = null;
        this.Notify(nameof(this.HasDraftOffer));
        this.Notify(nameof(this.DraftOfferText));
    }

    /// <summary>
    /// The page's key work. Keys local to a text box (Find, arrows, Enter, Home, End,
    /// Insert) stay in the View where the controls are.
    /// </summary>
    public BulkEditKeyResult HandleKey(Key key, KeyModifiers modifiers, string? editorText, bool textFocused = false)
    {
        // Dialogs capture the keyboard.
        if (this.IsAnyDialogOpen)
        {
            return BulkEditKeyResult.NotHandled;
        }

        if (this.PageKeys.Matches(SalesCommand.BulkEditMenus, key, modifiers))
        {
            this.ToggleMenus();
            return BulkEditKeyResult.Handled;
        }

        return this.step switch
        {
            BulkEditStep.Choose => this.HandleChooseKey(key, modifiers),
            BulkEditStep.Review => this.HandleReviewKey(key, modifiers),
            _ => this.HandleGridKey(key, modifiers, editorText, textFocused),
        };
    }

    private BulkEditKeyResult HandleChooseKey(Key key, KeyModifiers modifiers)
    {
        // On a locked scope's chooser, Escape returns to the grid.
        if (this.IsLockedChoose && key == Key.Escape && modifiers == KeyModifiers.None)
        {
            this.BackToGrid();
            return BulkEditKeyResult.Handled;
        }

        if (this.PageKeys.Matches(SalesCommand.PageSaveAndAdd, key, modifiers) && this.Choose.CanOpen)
        {
            _ = this.OpenAsync(this.lifetime.Token);
            return BulkEditKeyResult.Handled;
        }

        return BulkEditKeyResult.NotHandled;
    }

    private BulkEditKeyResult HandleReviewKey(Key key, KeyModifiers modifiers)
    {
        // The save key from the Grid bar saves on this screen.
        if (this.PageKeys.Matches(SalesCommand.PageSave, key, modifiers))
        {
            // The save key is always consumed on review, even when saving is not allowed, so it
            // never reaches anything underneath.
            if (this.CanSave)
            {
                _ = this.SaveAsync(this.lifetime.Token);
            }

            return BulkEditKeyResult.Handled;
        }

        // Escape goes back to the grid unless the history drawer is open.
        if (key == Key.Escape && modifiers == KeyModifiers.None && !this.History.IsOpen)
        {
            this.BackToGrid();
            return BulkEditKeyResult.Handled;
        }

        return BulkEditKeyResult.NotHandled;
    }

    private BulkEditKeyResult HandleGridKey(Key key, KeyModifiers modifiers, string? editorText, bool textFocused)
    {
        bool editing = editorText is not null;

        // While a drawer is open, the drawer and its box own the keyboard. The global
        // shortcuts must not act on the page underneath while the drawer is on screen.
        if (this.Grid.IsDialogHostOpen)
        {
            return BulkEditKeyResult.NotHandled; // the drawer's own box handles keys
        }

        // Keys that work even while a box is open.
        if (this.PageKeys.Matches(SalesCommand.PageSave, key, modifiers))
        {
            _ = this.ReviewAsync(this.lifetime.Token);
            // HandledCloseEditor tells the view to close the cell editor, so its text is not left
            // open over the review screen.
            return editing ? BulkEditKeyResult.HandledCloseEditor : BulkEditKeyResult.Handled;
        }

        if (this.PageKeys.Matches(SalesCommand.PageSaveAndAdd, key, modifiers))
        {
            // Open with a text box focused but no cell editor belongs to that box, such as the
            // find box.
            if (textFocused && !editing)
            {
                return BulkEditKeyResult.NotHandled;
            }

            // Applies the open editor's text, or else the active cell's value.
            this.Grid.FillSelection(editorText ?? this.Grid.ActiveValueText);
            return editing ? BulkEditKeyResult.HandledCloseEditor : BulkEditKeyResult.Handled;
        }

        if (this.PageKeys.Matches(SalesCommand.PageFind, key, modifiers))
        {
            this.FocusFindRequested?.Invoke(this, EventArgs.Empty);
            return BulkEditKeyResult.HandledFocusFind;
        }

        // From here on, grid keys act only when no editor or text box has focus. Otherwise Undo or
        // Paste would hit the grid while the shop types.
        if (editing || textFocused)
        {
            return BulkEditKeyResult.NotHandled;
        }

        // Grid keys below - never while any box has focus.
        if (this.PageKeys.Matches(SalesCommand.BulkEditFillDown, key, modifiers))
        {
            this.Grid.FillDown();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditUndo, key, modifiers))
        {
            this.Grid.Undo();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditRedo, key, modifiers))
        {
            this.Grid.Redo();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditChangeSelected, key, modifiers))
        {
            this.Grid.OpenChangeSelected();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditNextRefusal, key, modifiers))
        {
            this.Grid.NextRefusal();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditCopy, key, modifiers))
        {
            _ = this.CopyAsync();
        }
        else if (this.PageKeys.Matches(SalesCommand.BulkEditPaste, key, modifiers))
        {
            _ = this.PasteAsync();
        }
        else
        {
            return BulkEditKeyResult.NotHandled;
        }

        return BulkEditKeyResult.Handled;
    }

    private async Task CopyAsync()
    {
        if (this.writeClipboard is not null)
        {
            await this.writeClipboard(this.Grid.CopySelection()).ConfigureAwait(true);
        }
    }

    private async Task PasteAsync()
    {
        string? text = this.readClipboard is null ? null : await this.readClipboard().ConfigureAwait(true);
        // A null or empty clipboard pastes nothing.
        if (!string.IsNullOrEmpty(text))
        {
            await this.Grid.PasteAsync(text).ConfigureAwait(true);
        }
    }

    protected override void Resolve()
    {
        this.MenusKey = this.PageKeys.Label(SalesCommand.BulkEditMenus);
        this.ReviewKey = this.PageKeys.Label(SalesCommand.PageSave);

        // The review and history screens show the same back key the dialogs use.
        this.BackKey = this.localiser.Text(BulkEditGridStringKeys.KeysEsc);

        // The Grid bar names only the find and change keys.
        this.Grid.KeyHints = string.Empty;
        this.Grid.FindKeyHint = this.PageKeys.Label(SalesCommand.PageFind);
        this.Grid.ChangeKeyHint = this.PageKeys.Label(SalesCommand.BulkEditChangeSelected);

        // The source screen names its Open key, and the menus words are built here so the
        // view never joins text.
        this.Choose.OpenKeyHint = this.PageKeys.Label(SalesCommand.PageSaveAndAdd);
        this.Choose.MenusNote = this.localiser.Text(BulkEditPageStringKeys.ChooseMenusNote);
        this.Choose.MenusKeyNote = this.localiser.Text(BulkEditPageStringKeys.ChooseMenusKey, new Dictionary<string, string>(StringComparer.Ordinal) { ["key"] = this.MenusKey });

        // The history screen's note names the page's own back key.
        this.History.CloseKeyHint = this.BackKey;

        this.Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = this.localiser.Text(BulkEditPageStringKeys.PageTitle),
            ["subtitle_choose"] = this.localiser.Text(BulkEditPageStringKeys.PageSubtitleChoose),
            ["title_review"] = this.localiser.Text(BulkEditPageStringKeys.PageTitleReview),
            ["bulk_create"] = this.localiser.Text(BulkCreateStringKeys.PageTitle),
            ["menus"] = this.localiser.Text(BulkEditPageStringKeys.PageMenus),
            ["menus_name"] = this.localiser.Text(BulkEditPageStringKeys.PageMenusName),
            ["change"] = this.localiser.Text(this.IsLocked ? BulkEditScopeStringKeys.EditAll : BulkEditPageStringKeys.PageChange),
            ["change_name"] = this.localiser.Text(this.IsLocked ? BulkEditScopeStringKeys.EditAllName : BulkEditPageStringKeys.PageChangeName),
            ["view_show_all"] = this.localiser.Text(BulkEditScopeStringKeys.ShowAll),
            ["go_to"] = this.localiser.Text(BulkEditPageStringKeys.PageGoTo),
            ["discard"] = this.localiser.Text(BulkEditPageStringKeys.PageDiscard),
            ["review"] = this.localiser.Text(BulkEditPageStringKeys.PageReview),
            ["saved_all"] = this.localiser.Text(BulkEditPageStringKeys.PageSavedAll),
            ["back"] = this.localiser.Text(BulkEditPageStringKeys.PageBack),
            ["step_review"] = this.localiser.Text(BulkEditPageStringKeys.PageStepReview),
            ["reading"] = this.localiser.Text(BulkEditPageStringKeys.PageReading),
            ["saving"] = this.localiser.Text(BulkEditPageStringKeys.PageSaving),
            ["dialog_name"] = this.localiser.Text(BulkEditPageStringKeys.PageDialogName),
            ["draft_open"] = this.localiser.Text(BulkEditPageStringKeys.PageDraftOpen),
            ["draft_discard"] = this.localiser.Text(BulkEditPageStringKeys.PageDraftDiscard),
            ["history_open"] = this.localiser.Text(BulkEditPageStringKeys.HistoryOpen),
            ["leave_title"] = this.localiser.Text(BulkEditPageStringKeys.LeaveTitle),
            ["leave_shop"] = this.localiser.Text(BulkEditPageStringKeys.LeaveShop),
            ["leave_detail"] = this.localiser.Text(BulkEditPageStringKeys.LeaveDetail),
            ["leave_discard"] = this.localiser.Text(BulkEditPageStringKeys.LeaveDiscard),
            ["leave_keep_editing"] = this.localiser.Text(BulkEditPageStringKeys.LeaveKeepEditing),
            ["leave_leave"] = this.localiser.Text(BulkEditPageStringKeys.LeaveLeave),
            ["key_esc"] = this.localiser.Text(BulkEditGridStringKeys.KeysEsc),
            ["key_enter"] = this.localiser.Text(BulkEditGridStringKeys.KeysEnter),
        };
        // The children are refreshed last, after the page's own key labels, because Choose's menus
        // note uses MenusKey.
        this.Choose.Refresh();
        this.Review.Refresh();
        this.History.Refresh();
    }

    private void OnGridChanged(object? sender, EventArgs e)
    {
        this.Notify(nameof(this.PendingText));
        this.Notify(nameof(this.HasChanges));
        this.Notify(nameof(this.NoChanges));
        this.Notify(nameof(this.RefusedText));
        this.Notify(nameof(this.HasRefusals));
        this.Notify(nameof(this.CanReview));
        this.Notify(nameof(this.CanDiscard));
        this.Notify(nameof(this.SourceChip));
        this.Notify(nameof(this.HasUnpriced));
        this.Notify(nameof(this.UnpricedText));
    }

    private void OnChooseChanged(object? sender, EventArgs e) => this.Notify(nameof(this.HasDraftOffer));

    private void OnFiltersRequested(object? sender, EventArgs e)
    {
        { this.Choose.ShowFilter(); if (this.locked is not null) { this.SetStep(BulkEditStep.Choose); if (!this.lockedFilterRead) { this.lockedFilterRead = true; _ = KeptPageRefresh.RunAsync(() => this.Choose.RefreshAsync(this.lifetime.Token)); } } else { this.ChangeSource(); } }
    }

    private void OnReviewAnswered(object? sender, EventArgs e) => this.RaiseReviewChanged();

    private void RaiseReviewChanged()
    {
        this.Notify(nameof(this.SettleText));
        this.Notify(nameof(this.SaveText));
        this.Notify(nameof(this.CanSave));
        this.Notify(nameof(this.PendingText));
        this.Notify(nameof(this.HasChanges));
        this.Notify(nameof(this.NoChanges));
        this.Notify(nameof(this.RefusedText));
        this.Notify(nameof(this.HasRefusals));
        this.Notify(nameof(this.CanDiscard));
        this.Notify(nameof(this.CanReview));
    }

    /// <summary>From review back to the grid, with that row shown.</summary>
    private void OnReviewGoTo(object? sender, (Guid Product, BulkEditColumnKey? Column) target)
    {
        this.BackToGrid();
        this.Grid.GoTo(target.Product, target.Column);
    }

    /// <summary>Reads the page back once the shop has undone a save, so the grid shows what stock now holds.</summary>
    private void OnHistoryUndone(object? sender, EventArgs e) => this.ReloadObservedAsync();

    /// <summary>Reloads the grid and tells the shop when the read fails.</summary>
    private async Task ReloadObservedAsync()
    {
        try
        {
            await this.ReloadSetAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageRefreshFailed));
        }
    }

    /// <summary>
    /// Reloads the grid from the rows the shop started with, so what it shows is what is
    /// in the database.
    /// </summary>
    private async Task ReloadSetAsync()
    {
        BulkEditSet? current = this.Grid.Set;
        if (current is null)
        {
            return;
        }
        Guid[] uids = current.Rows.Select(row => row.ProductUid).ToArray();
        BulkEditSet set = await Task.Run(() => this.services.Query.Load(uids, current.LocationUid)).ConfigureAwait(true);

        // The grid may have been released while the read ran.
        if (this.Grid.Set is null)
        {
            return;
        }

        // A locked scope keeps its finishing columns across the reload unless the shop chose others.
        bool finishNew = this.locked is not null && this.Grid.CurrentColumnSet == "finish_new" && !this.Grid.ColumnsCustomised;
        this.Grid.Load(set, this.Grid.SourceSummary);
        if (this.locked is not null)
        {
            // A fresh Load drops the row lock and the view filter, so both are put back from the
            // page's fields.
            this.ReapplyLock();
            if (finishNew)
            {
                this.Grid.ShowFinishColumns();
            }

            this.Notify(string.Empty);
        }
    }

    private ConsequenceDialogViewModel? question;
    private bool isLeaveOpen;
    private Action? leaveContinuation;

    /// <summary>The open question, or null.</summary>
    public ConsequenceDialogViewModel? Question => this.question;

    public bool IsQuestionOpen => this.question is not null;

    public bool IsLeaveOpen => this.isLeaveOpen;

    public bool IsAnyDialogOpen => this.question is not null || this.isLeaveOpen;

    public bool IsHistoryShowing => this.History.IsOpen && !this.IsAnyDialogOpen;

    public bool IsDialogHostOpen => this.IsAnyDialogOpen || this.History.IsOpen;

    public ModalDialogPlacement DialogPlacement => this.IsAnyDialogOpen ? ModalDialogPlacement.Centre : ModalDialogPlacement.InlineEnd;

    public double DialogMinWidth => this.DialogMaxWidth;

    public double DialogMaxWidth => this.IsAnyDialogOpen ? 620 : 520;

    public string ActiveDialogName => this.isLeaveOpen
        ? this.localiser.Text(BulkEditPageStringKeys.LeaveTitle)
        : this.question?.Title ?? (this.History.IsOpen ? this.localiser.Text(BulkEditPageStringKeys.HistoryTitle) : string.Empty);

    public string LeaveLead
    {
        get
        {
            string lead = this.localiser.Plural(BulkEditPageStringKeys.LeaveLead, this.Grid.ChangeCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ChangeCount), ["products"] = this.localiser.Plural(BulkEditPageStringKeys.PagePendingProducts, this.Grid.ProductCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ProductCount) }) });
            string unpriced = this.UnpricedLeaveSentence();
            // The unpriced clause follows the lead with one space, only when there is one.
            return lead + (unpriced.Length > 0 ? " " + unpriced : string.Empty);
        }
    }

    /// <summary>True while there are unsaved changes.</summary>
    public bool IsDirty => this.Grid.HasChanges;

    /// <summary>Asks before the shop leaves the page with unsaved changes.</summary>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        // Any grid dialog is closed first, so the leave question is the only thing on screen.
        if (this.Grid.IsDialogHostOpen)
        {
            this.Grid.DismissDialog();
        }

        // The newest continuation always wins. A second ask while the leave dialog is open
        // replaces the target and does not open a second dialog.
        this.leaveContinuation = proceed;
        if (this.isLeaveOpen)
        {
            return;
        }

        // An open question is answered false and dropped, so its waiting caller goes on as if the
        // shop declined. The leave dialog then takes its place.
        this.pendingAnswer?.TrySetResult(false);
        this.pendingAnswer = null;
        this.question = null;
        this.isLeaveOpen = true;
        this.NotifyDialogs();
    }

    public void LeaveDiscard()
    {
        this.Grid.Discard();
        this.FinishLeave(proceed: true);
    }

    public void LeaveKeepEditing() => this.FinishLeave(proceed: false);

    public void LeaveKeepThem()
    {
        // Keeping them writes the draft store to disk before leaving, so the kept edit outlives
        // the page.
        this.drafts.Flush();
        this.FinishLeave(proceed: true);
    }

    private void FinishLeave(bool proceed)
    {
        // A second answer after the dialog has closed is ignored, so the continuation runs at most
        // once.
        if (!this.isLeaveOpen)
        {
            return;
        }

        Action? go = this.leaveContinuation;
        this.leaveContinuation = null;
        this.isLeaveOpen = false;
        this.NotifyDialogs();
        if (proceed)
        {
            go?.Invoke();
        }
    }

    /// <summary>The answer the open question waits for.</summary>
    private TaskCompletionSource<bool>? pendingAnswer;

    /// <summary>
    /// Shows a question and waits for the shop's answer.
    /// </summary>
    internal Task<bool> AskAsync(string title, string text, string confirm)
    {
        // A question cannot be answered twice. A second one while this one is waiting
        // abandons the first rather than stacking two replies on one dialog.
        this.pendingAnswer?.TrySetResult(false);

        // Continuations run asynchronously, so completing the answer from the dialog's callback
        // never runs the caller's code inside that callback.
        TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        this.pendingAnswer = answer;
        this.question = new ConsequenceDialogViewModel(
            this.localiser,
            new ConsequenceDialogContent(
                title,
                text,
                confirm,
                this.localiser.Text(BulkEditPageStringKeys.PageKeepEditing)),
            () =>
            {
                this.CloseQuestion(answer, true);
                return Task.CompletedTask;
            },
            () => this.CloseQuestion(answer, false));
        this.NotifyDialogs();
        return answer.Task;
    }

    /// <summary>
    /// Closing a different dialog while this one waits must not deny the continuation it
    /// belongs to: only the question that is still open reads its reply.
    /// </summary>
    private void CloseQuestion(TaskCompletionSource<bool> answer, bool value)
    {
        // A stale dialog's reply still completes its own task but leaves the newer question open.
        if (this.pendingAnswer == answer)
        {
            this.pendingAnswer = null;
            this.question = null;
            this.NotifyDialogs();
        }

        answer.TrySetResult(value);
    }

    /// <summary>
    /// Escape is declining: the outer host hears it, so either an open question or the
    /// history drawer is dismissed from here.
    /// </summary>
    public void DismissDialog()
    {
        // Dismissing goes in order: the leave dialog first, then a question, then the history
        // drawer. One Escape closes one layer.
        if (this.isLeaveOpen)
        {
            this.LeaveKeepEditing();
            return;
        }

        if (this.question is not null && this.pendingAnswer is not null)
        {
            this.CloseQuestion(this.pendingAnswer, false);
            return;
        }

        if (this.History.IsOpen)
        {
            this.History.Close();
        }
    }

    private void OnHistoryProperty(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means every property changed, so it may include IsOpen as well.
        if (e.PropertyName is "" or nameof(BulkEditHistoryModel.IsOpen))
        {
            this.NotifyDialogs();
        }
    }

    private void NotifyDialogs()
    {
        this.Notify(nameof(this.Question));
        this.Notify(nameof(this.IsQuestionOpen));
        this.Notify(nameof(this.IsLeaveOpen));
        this.Notify(nameof(this.IsAnyDialogOpen));
        this.Notify(nameof(this.IsHistoryShowing));
        this.Notify(nameof(this.IsDialogHostOpen));
        this.Notify(nameof(this.DialogPlacement));
        this.Notify(nameof(this.DialogMinWidth));
        this.Notify(nameof(this.DialogMaxWidth));
        this.Notify(nameof(this.ActiveDialogName));
        this.Notify(nameof(this.LeaveLead));
    }

    /// <summary>
    /// The products a locked intent names, each once and in the order its sources give them,
    /// resolved off the UI thread, with the title the locked set goes by.
    /// </summary>
    private async Task<(IReadOnlyList<Guid> List, string Title)> ResolveLockedAsync(
        BulkEditIntent lockedIntent, CancellationToken cancellationToken)
    {
        IReadOnlyList<Guid> list = await Task.Run(
            () =>
            {
                List<Guid> products = [];
                HashSet<Guid> seen = [];
                foreach (BulkEditSource source in lockedIntent.Sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (Guid uid in this.services.Sources.Resolve(source, false).ProductUids)
                        if (seen.Add(uid))
                            products.Add(uid);
                }

                return (IReadOnlyList<Guid>)products;
            },
            cancellationToken).ConfigureAwait(true);
        return (list, this.localiser.Text(BulkEditScopeStringKeys.LibraryTitle));
    }

    private async Task OpenLockedAsync(BulkEditIntent lockedIntent, CancellationToken cancellationToken)
    {
        this.SetOpening(true);
        try
        {
            using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
            CancellationToken token = linked.Token;
            (IReadOnlyList<Guid> list, string title) = await this.ResolveLockedAsync(lockedIntent, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // An empty scope drops the lock it was promised and behaves like a plain load, with a
            // warning.
            if (list.Count == 0)
            {
                this.lockedByIntent = false;
                this.Resolve();
                this.Notify(string.Empty);
                this.services.Notifier.Warning(this.localiser.Text(BulkEditScopeStringKeys.Nothing));
                await this.Choose.RefreshAsync(token).ConfigureAwait(true);
                await this.OfferDraftAsync(token).ConfigureAwait(true);
                return;
            }

            // The key comes from the product list, so the same list always finds its own kept
            // draft.
            BulkEditLockedSet set = new(BulkEditLockedSet.KeyOf(list), title, list);
            BulkEditDraft? restore = await this.DraftForAsync(set, token).ConfigureAwait(true);
            // When DraftForAsync has offered another scope's draft, that draft opens in place of
            // the intent. Opening is cleared first, because OpenDraftAsync refuses to start while
            // it is set.
            if (restore is null && this.offeredDraft is not null)
            {
                // The shop kept the edit made for another scope, so that one opens instead.
                this.lockedByIntent = false;
                this.Resolve();
                this.Notify(string.Empty);
                await this.Choose.RefreshAsync(token).ConfigureAwait(true);
                this.SetOpening(false);
                await this.OpenDraftAsync(token).ConfigureAwait(true);
                return;
            }

            await this.LockAndLoadAsync(set, restore, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
        finally
        {
            this.SetOpening(false);
        }
    }

    /// <summary>
    /// The kept draft for this scope, or null. A draft kept for another scope is either
    /// dropped or offered instead, as the shop answers.
    /// </summary>
    private async Task<BulkEditDraft?> DraftForAsync(BulkEditLockedSet list, CancellationToken token)
    {
        BulkEditDraft? stored = await Task.Run(this.drafts.TryRead, token).ConfigureAwait(true);
        if (stored?.SaveKey is { } saveKey && await Task.Run(() => this.services.History.SavedAtOf(saveKey), token).ConfigureAwait(true) is not null)
        {
            this.drafts.Clear();
            stored = null;
        }

        if (stored is null || stored.ChangeCount <= 0)
        {
            return null;
        }

        // The keys are compared ordinally. A draft with no lock key never matches a locked scope
        // and so reaches the question below.
        if (string.Equals(stored.LockKey, list.Key, StringComparison.Ordinal))
        {
            return stored;
        }

        bool drop = await this.AskAsync(
            this.localiser.Text(BulkEditScopeStringKeys.OtherDraftTitle),
            this.localiser.Text(BulkEditScopeStringKeys.OtherDraftText, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(stored.ChangeCount), ["title"] = stored.LockTitle ?? stored.SourceSummary }),
            this.localiser.Text(BulkEditScopeStringKeys.OtherDraftConfirm)).ConfigureAwait(true);
        if (drop)
        {
            this.drafts.Clear();
            return null;
        }

        // Keeping the other draft leaves it in the store and marks it as offered. The caller then
        // opens it instead of this scope.
        this.offeredDraft = stored;
        return null;
    }

    private async Task LockAndLoadAsync(BulkEditLockedSet list, BulkEditDraft? restore, CancellationToken token)
    {
        // The lock fields are set before Resolve and the load, so the words and ReapplyLock both
        // see the new scope. Any previous view filter is cleared.
        this.locked = list;
        this.lockedByIntent = true;
        this.lockedFilterRead = false;
        this.viewFilterUids = null;
        this.viewFilterWords = string.Empty;
        this.Choose.LockTo(list.ProductUids);
        this.Grid.LockKey = list.Key;
        this.Grid.LockTitle = list.Title;
        this.Grid.OfferNoPriceFilter(true);
        this.Resolve();
        await this.LoadLockedGridAsync(restore, token).ConfigureAwait(true);
    }

    private async Task LoadLockedGridAsync(BulkEditDraft? restore, CancellationToken token)
    {
        // The scope is read again here because a leave can clear it while a reopen waits.
        BulkEditLockedSet? list = this.locked;
        if (list is null)
        {
            return;
        }

        BulkEditSet set = await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            return this.services.Query.Load(list.ProductUids, null);
        }, token).ConfigureAwait(true);
        token.ThrowIfCancellationRequested();
        this.Grid.Load(set, list.Title);
        this.ReapplyLock();
        this.Grid.ShowFinishColumns();
        if (restore is not null)
        {
            int lost = restore.ChangeCount - this.Grid.RestoreDraft(restore);
            if (lost > 0)
            {
                this.services.Notifier.Warning(this.localiser.Plural(BulkEditPageStringKeys.PageDraftLost, lost, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(lost) }));
            }
        }

        // Loading a locked scope always drops the offer. The step change and the full notify come
        // before the moves below, so they act on the showing grid.
        this.offeredDraft = null;
        this.SetStep(BulkEditStep.Grid);
        this.Notify(string.Empty);
        this.Grid.GoToFirstUnpriced();
        // If no Name column may be edited, the shop is warned; the grid opens all the same.
        if (!this.Grid.Specs.Any(spec => spec.Key.Column == BulkEditColumn.Name && spec.MayEdit))
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditScopeStringKeys.NoEdit));
        }
    }

    private void ReapplyLock()
    {
        BulkEditLockedSet? scope = this.locked;
        if (scope is null)
        {
            return;
        }

        this.Grid.LockRowsOutside(scope.Members);
        if (this.viewFilterUids is { } kept)
        {
            this.Grid.SetViewFilter(kept, this.viewFilterWords);
        }
    }

    private async Task ReopenLockedAsync(CancellationToken token)
    {
        // The checks here match those in OnShown, because the call may run after the state has
        // moved on.
        if (this.locked is null || this.isOpening || this.Grid.Set is not null)
        {
            return;
        }

        this.SetOpening(true);
        try
        {
            using CancellationTokenSource linked = this.LinkedToShown(token);
            await this.LoadLockedGridAsync(restore: null, linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
        finally
        {
            this.SetOpening(false);
        }
    }

    private async Task OpenLockedFromDraftAsync(BulkEditDraft draft, CancellationToken cancellationToken)
    {
        this.SetOpening(true);
        try
        {
            using CancellationTokenSource linked = this.LinkedToShown(cancellationToken);
            // The lock key is not null here: OpenDraftAsync sends only drafts that carry one.
            BulkEditLockedSet set = new(draft.LockKey!, draft.LockTitle ?? this.localiser.Text(BulkEditScopeStringKeys.DraftTitle), draft.ProductUids);
            await this.LockAndLoadAsync(set, draft, linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
        finally
        {
            this.SetOpening(false);
        }
    }


    private void ApplyChosenViewFilter(IReadOnlyList<Guid> matched)
    {
        this.viewFilterUids = new HashSet<Guid>(matched);
        this.viewFilterWords = this.Choose.Summary;
        this.Grid.SetViewFilter(this.viewFilterUids, this.viewFilterWords);
        // The chooser is cleared once its choice has become the filter, so reopening it starts
        // empty.
        this.Choose.Clear();
        this.SetStep(BulkEditStep.Grid);
    }

    /// <summary>Clears the view filter only. The list stays locked.</summary>
    public void ClearViewFilter()
    {
        this.viewFilterUids = null;
        this.viewFilterWords = string.Empty;
        this.Grid.SetViewFilter(null, string.Empty);
    }

    /// <summary>Leaves the locked scope and tells the shop when a read fails.</summary>
    private async Task LeaveLockedObservedAsync()
    {
        try
        {
            await this.LeaveLockedAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
    }

    private async Task LeaveLockedAsync()
    {
        if (this.locked is null)
        {
            return;
        }

        BulkEditDraft? kept = null;
        if (this.Grid.HasChanges)
        {
            bool wipe = await this.AskAsync(this.localiser.Text(BulkEditScopeStringKeys.EditAllTitle), this.localiser.Text(BulkEditScopeStringKeys.EditAllText, new Dictionary<string, string>(StringComparer.Ordinal) { ["changes"] = this.localiser.Plural(BulkEditPageStringKeys.ReviewChanges, this.Grid.ChangeCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(this.Grid.ChangeCount) }) }), this.localiser.Text(BulkEditScopeStringKeys.EditAllConfirm)).ConfigureAwait(true);
            if (!wipe)
            {
                return;
            }

            // The draft is built before the discard and flushed to disk, so the locked edit can be
            // offered back after the lock is gone.
            kept = this.Grid.BuildDraft();
            this.Grid.Discard();
            this.Review.Release();
            if (kept is not null)
            {
                this.drafts.Save(kept);
                await Task.Run(this.drafts.Flush).ConfigureAwait(true);
            }
        }

        this.locked = null;
        this.lockedByIntent = false;
        this.viewFilterUids = null;
        this.viewFilterWords = string.Empty;
        this.Grid.LockKey = null;
        this.Grid.LockTitle = null;
        this.Grid.OfferNoPriceFilter(false);
        // The grid is released even when it held no changes, because an unlocked chooser must not
        // sit over the locked set.
        this.Grid.Release();
        this.Review.Release();
        this.Choose.Unlock();
        this.Resolve();
        this.SetStep(BulkEditStep.Choose);
        this.Notify(string.Empty);
        // The shop has left a locked scope, so the chooser and any draft offer are read again.
        await this.Choose.RefreshAsync(this.lifetime.Token).ConfigureAwait(true);
        await this.OfferDraftAsync(this.lifetime.Token).ConfigureAwait(true);
    }

    /// <summary>True when every change stays inside the locked list.</summary>
    private bool NamesOnlyListedProducts(IReadOnlyList<BulkEditChange> changes, IReadOnlyList<BulkEditStockChange> stock)
    {
        BulkEditLockedSet? list = this.locked;
        if (list is null)
        {
            return true;
        }
        return changes.All(change => list.Members.Contains(change.ProductUid)) && stock.All(change => list.Members.Contains(change.ProductUid));
    }

    /// <summary>The leave warning's unpriced clause; only a locked page says it.</summary>
    private string UnpricedLeaveSentence()
    {
        // Only a locked page mentions unpriced products, so an unlocked page gives an empty clause
        // and the lead stands alone.
        int count = this.locked is null ? 0 : this.Grid.UnpricedCount;
        return count == 0 ? string.Empty : this.localiser.Plural(BulkEditScopeStringKeys.UnpricedLeave, count, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(count) });
    }

    /// <summary>
    /// Writes every pending change. A save refused only for want of approval asks for an
    /// approver and saves again. Every refusal is settled on the review screen before this runs.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The save runs only from review, once every refusal is settled, with at least one change
        // and no save already running. A page with no loaded set has nothing to write, so it
        // returns before the saving flag is raised.
        if (!this.CanSave || this.Grid.Set is not { } current)
        {
            return;
        }

        this.isSaving = true;
        this.Notify(nameof(this.IsSaving));
        this.Notify(nameof(this.CanSave));
        try
        {
            // Provisional tax handles must become real groups before the request is built, because
            // the request carries the resolved changes. A null result means the shop has already
            // been warned, and nothing is kept or sent.
            IReadOnlyList<BulkEditChange>? changes = await this.ResolveTaxGroupsAsync(this.Grid.PendingChanges(), cancellationToken).ConfigureAwait(true);
            if (changes is null)
            {
                return; // the read failure is already spoken
            }

            // This check runs on the changes after their tax groups are resolved, together with
            // the pending stock. If any change names a product outside the locked list, nothing is
            // sent. With no locked list the check always passes.
            if (!this.NamesOnlyListedProducts(changes, this.Grid.PendingStock()))
            {
                this.services.Notifier.Warning(this.localiser.Text(BulkEditScopeStringKeys.OutsideBlocked));
                return;
            }

            SaveBulkEditRequest request = new(Guid.NewGuid(), current.LocationUid, this.Grid.SourceSummary, changes, this.Grid.PendingStock(), this.Review.StockNote.Trim());
            // The save key is kept with the draft and flushed before the write begins. If the
            // write lands but its reply never reaches the shop, the next draft offer finds the key
            // in History and clears the draft instead of offering the same changes again.
            await this.KeepSaveKeyAsync(request.ClientKey).ConfigureAwait(true);

            // The save runs off the UI thread. The same token goes both to the call and to
            // Task.Run, so a save that has not started yet is cancelled too.
            BulkEditCall call = await Task.Run(() => this.services.Save(request, cancellationToken), cancellationToken).ConfigureAwait(true);
            // An approval retry happens only when every refusal is PermissionRequired. A mix that
            // includes any other refusal goes straight to review, so an approver is never asked to
            // pass changes that would be refused anyway.
            if (IsApprovalNeeded(call))
            {
                Guid? approver = await this.services.AskApprover(request, this.PromptValues(request), cancellationToken).ConfigureAwait(true);
                if (approver is null)
                {
                    this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.ReviewApprovalDeclined));
                    return; // nothing was written; the shop can save again
                }

                // The retry sends the same request and the same ClientKey, with only ApprovedBy
                // filled in. The server therefore sees one save, and the key kept with the draft
                // still matches.
                SaveBulkEditRequest approved = request with { ApprovedBy = approver };
                call = await Task.Run(() => this.services.Save(approved, cancellationToken), cancellationToken).ConfigureAwait(true);
                // A second approval refusal ends the save without asking again, so the shop cannot
                // be caught in a loop of prompts.
                if (IsApprovalNeeded(call))
                {
                    this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.ReviewApprovalDeclined));
                    return;
                }
            }

            await this.HandleSaveAsync(call, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Danger(this.localiser.Text(BulkEditPageStringKeys.PageSaveFailed));
        }
        finally
        {
            // The finally block runs on every path, including the early returns above. It clears
            // the saving flag and refreshes every review binding, so the save button comes back
            // after a decline, a block or a failure.
            this.isSaving = false;
            this.Notify(nameof(this.IsSaving));
            this.RaiseReviewChanged();
        }
    }

    /// <summary>
    /// Replaces provisional tax handles with real tax groups before anything is saved.
    /// Returns null, after telling the shop why, when a rate cannot get a real group.
    /// </summary>
    private async Task<IReadOnlyList<BulkEditChange>?> ResolveTaxGroupsAsync(IReadOnlyList<BulkEditChange> changes, CancellationToken cancellationToken)
    {
        // A rate with no provisional handle never reaches this loop, so an edit without a new tax
        // rate costs no lookup.
        IReadOnlyList<decimal> rates = this.Grid.ProvisionalTaxRates();
        if (rates.Count == 0)
        {
            return changes; // nothing to replace; the grid already speaks real values
        }

        Dictionary<Guid, Guid> real = [];
        foreach (decimal rate in rates)
        {
            // With no tax-rate service, every provisional rate counts as a failed tax state. The
            // save then stops with a warning and never sends a provisional handle.
            SalesTaxGroupResult result = this.services.TaxRates is { } taxRates
                ? await taxRates.EnsureGroupAsync(rate, cancellationToken).ConfigureAwait(true)
                : new(SalesTaxGroupVerdict.Unavailable, null);

            if (result.Verdict is SalesTaxGroupVerdict.Found or SalesTaxGroupVerdict.Created
                && result.GroupUid is { } found)
            {
                // The map is keyed by each rate's provisional handle. Below, a TaxGroup change
                // whose After points at that handle gets the real group instead.
                real[BulkEditTaxRate.ProvisionalFor(rate)] = found;
                continue;
            }

            Dictionary<string, string> values = new(StringComparer.Ordinal)
            {
                ["rate"] = ProductPricingMath.PercentText(rate),
            };

            this.services.Notifier.Warning(this.localiser.Text(
                result.Verdict == SalesTaxGroupVerdict.NotPermitted
                    ? BulkEditPageStringKeys.PageTaxNotPermitted
                    : BulkEditPageStringKeys.PageTaxUnavailable,
                values));
            // The first rate that cannot get a group ends the whole save. Groups already created
            // for earlier rates stay created but are not used by this save.
            return null;
        }

        // Only TaxGroup changes whose reference appears in the map are rewritten. Every other
        // change passes through unchanged and keeps its order.
        List<BulkEditChange> resolved = new(changes.Select(change =>
            change.Key.Column == BulkEditColumn.TaxGroup
            && change.After.Reference is { } pointed
            && real.TryGetValue(pointed, out Guid value)
                ? change with { After = BulkEditValue.OfReference(value) }
                : change));
        return resolved;
    }

    /// <summary>
    /// The save may never run twice. The key is stored with the draft before the write,
    /// so a save that timed out in the shop is finished from History instead of repeated.
    /// </summary>
    private async Task KeepSaveKeyAsync(Guid saveKey)
    {
        // With no changes to build a draft from, no key is kept. The save still goes ahead.
        BulkEditDraft? draft = this.Grid.BuildDraft();
        if (draft is null)
        {
            return;
        }

        this.drafts.Save(draft with { SaveKey = saveKey });
        await Task.Run(this.drafts.Flush).ConfigureAwait(true);
    }

    private Dictionary<string, string> PromptValues(SaveBulkEditRequest request)
    {
        // With an example of three stock changes on products A, A and B, lots holds A and B. The
        // prompt names A, plus a count of 1 for the rest. With one product only its name is shown,
        // and with none the name is empty.
        Guid[] lots = request.StockChanges.Select(change => change.ProductUid).Distinct().ToArray();
        string product = lots.Length == 0 ? string.Empty : this.Grid.ProductName(lots[0]);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["reason"] = string.Join(", ", request.StockChanges.Select(change => this.Grid.ReasonTitle(change.Reason)).Distinct()),
            ["products"] = lots.Length <= 1 ? product : this.localiser.Text(AdjustmentsStringKeys.PromptManyProducts, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["count"] = this.formatter.Count(lots.Length - 1) }),
        };
    }

    /// <summary>True when the save was refused and every refusal only asks for approval.</summary>
    private static bool IsApprovalNeeded(BulkEditCall call) => call.Outcome is { Saved: false, Refusals: { Count: > 0 } refusals }
                                                               && refusals.Any(each => each.Reason == BulkEditRefusalReason.ApprovalNeeded)
                                                               && refusals.All(each => each.Reason == BulkEditRefusalReason.ApprovalNeeded);

    private async Task HandleSaveAsync(BulkEditCall call, CancellationToken cancellationToken)
    {
        // A guard refusal, or an allowed call that came back with no outcome, is shown as a guard
        // message. The review state stays as it was, so the shop can try again.
        if (call.Verdict != GuardVerdict.Executed || call.Outcome is null)
        {
            this.services.Notifier.Warning(this.GuardText(call.Verdict));
            return;
        }

        SaveBulkEditOutcome outcome = call.Outcome;
        if (outcome.Saved)
        {
            await this.SavedAsync(outcome, cancellationToken).ConfigureAwait(true);
            return;
        }

        // A refusal that is not saved and carries no refusals means there was nothing left to
        // write.
        if (outcome.Refusals.Count == 0)
        {
            this.services.Notifier.Info(this.localiser.Text(BulkEditPageStringKeys.PageNothingToSave));
            return;
        }

        // A stale refusal sends the shop through review again.
        bool recount = outcome.Refusals.Any(each => each.Reason == BulkEditRefusalReason.Conflict);

        // Stale refusals are listed only for stock changes on the products they belong to.
        HashSet<Guid> lotProducts = new(this.Grid.PendingStock().Where(change => change.BatchUid != null).Select(change => change.ProductUid));
        // The server refusals are added before the review is rebuilt or re-entered, so the
        // refreshed screen lists them.
        this.Review.AddServerRefusals(outcome.Refusals.Where(each =>
            each.Reason != BulkEditRefusalReason.Conflict
            || (each.Key?.Column == BulkEditColumn.OnHand && lotProducts.Contains(each.ProductUid))));
        if (recount)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.ReviewStale));
            await this.Review.EnterAsync(cancellationToken).ConfigureAwait(true);
        }
        else
        {
            this.Review.Rebuild();
        }
    }

    /// <summary>What was written, said to the shop and taken off the grid.</summary>
    private async Task SavedAsync(SaveBulkEditOutcome outcome, CancellationToken cancellationToken)
    {
        string changes = this.localiser.Plural(BulkEditPageStringKeys.ReviewChanges, outcome.ChangeCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(outcome.ChangeCount) });
        string products = this.localiser.Plural(BulkEditPageStringKeys.PagePendingProducts, outcome.ProductCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = this.formatter.Count(outcome.ProductCount) });
        Dictionary<string, string> values = new(StringComparer.Ordinal) { ["changes"] = changes, ["products"] = products, ["count"] = this.formatter.Count(outcome.AdjustmentNumbers.Count) };
        this.services.Notifier.Info(outcome.AdjustmentNumbers.Count > 0
            ? this.localiser.Plural(BulkEditPageStringKeys.ReviewSavedStock, outcome.AdjustmentNumbers.Count, values)
            : this.localiser.Plural(BulkEditPageStringKeys.ReviewSaved, outcome.ChangeCount, values));
        // The grid is discarded before the reload. The reload then reads the set with no pending
        // changes, and ReleaseIfIdle is free to release the grid afterwards.
        this.Grid.Discard();
        this.Review.StockNote = string.Empty;

        // The grid shows what the shop wrote, not what they started with. A failure here
        // keeps the shop's screen and still opens the drawer, which reads its own rows.
        try
        {
            await this.ReloadSetAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageSavedNotRefreshed));
        }

        // Whatever the reload did, the page returns to the grid, because a successful save leaves
        // nothing on review.
        this.SetStep(BulkEditStep.Grid);

        // The save happened whatever the grid reload did. Reading the drawer itself must
        // not escape and surface as a false "no save had been written" banner either.
        try
        {
            await this.History.OpenAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.services.Notifier.Warning(this.localiser.Text(BulkEditPageStringKeys.PageReadFailed));
        }
    }

    private string GuardText(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.PermissionDenied => this.localiser.Text(BulkEditPageStringKeys.PageNotAllowed),
        GuardVerdict.NotCoordinator => this.localiser.Text(BulkEditPageStringKeys.PageNotMain),
        GuardVerdict.LicenceLocked => this.localiser.Text(BulkEditPageStringKeys.PageLocked),
        _ => AdjustmentsPageText.Guard(this.localiser, verdict),
    };
}
