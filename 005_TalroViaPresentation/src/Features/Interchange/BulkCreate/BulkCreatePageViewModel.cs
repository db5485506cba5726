using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Brand new products laid down the way they sit in a till: a sheet, a
/// review, one button, and a result the page stays on.
///
/// <para>
/// This page owns the sheet, the review, the Give-up question and the
/// finished look. Every decision the page enforces comes back in a
/// <see cref="BulkCreateOutcome"/>; the page paints it.
/// </para>
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed partial class BulkCreatePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource, IHidesMenus, IDisposable
{
    private const int ListCap = 200;
    // Shown under "Going in" before the rest roll into one line.
    private const int GroupNamesShown = 5;
    private const int FamilyLinesShown = 10;
    // The joins the screen uses to read a value set out skimmably.
    private const string AxisJoin = " × ";
    private const string ValueJoin = " / ";
    private const string LabelCount = " · ";
    private readonly BulkCreatePageServices services;
    private readonly StepEndingOnLeave stepEnding = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly BulkCreateDraftStore drafts;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private CancellationTokenSource shownLifetime = new();
    private CancellationTokenSource? creation;
    private IDisposable? leaveRegistration;
    private BulkCreateStep step;
    // How the next review reads on its two cards.
    private int reviewReady;
    private int reviewAttention;
    private int reviewProducts;
    private int reviewOptions;
    private bool isReviewing;
    private string notice = string.Empty;
    private bool loaded;
    private bool disposed;
    private bool isCreating;
    private int createdDone;
    private int createdTotal;
    private BulkCreateDraft? offeredDraft;
    private IReadOnlyDictionary<int, BulkCreateEntry> runEntries = new Dictionary<int, BulkCreateEntry>();
    private string resultHeading = string.Empty;
    private Guid? resultRecord;
    private int resultMade;
    private Func<string, Task>? writeClipboard;
    private Func<Task<string?>>? readClipboard;
    // Optional attributes that have no column of their own.
    private IBulkCreateOptionsPanel? optionsPanel;
    // The drawers this screen asks from, widened where their other screens keep a narrower width.
    private const double OptionsDrawerWidth = 600;
    private const double SupplierPanelWidth = 640;
    private ConsequenceDialogViewModel? question;
    private TaskCompletionSource<bool>? pendingAnswer;
    private bool isLeaveOpen;
    private Action? leaveContinuation;
    // The bill asked out of the cash drawer this run, with the terms it was sent on.
    private BulkCreatePurchaseTerms? runTerms;
    private BulkCreatePurchaseOutcome? resultPurchase;
    private IReadOnlyList<BulkCreateLine> resultHead = [];
    private IReadOnlyList<BulkCreateLine> resultTail = [];
    // A bill still owed a retry, and the supplier and account the run's figures read back with.
    private BulkCreatePurchaseOutcome? pendingPurchase;
    private BulkCreatePurchaseTerms? pendingTerms;
    private PurchaseChoice purchaseChoice;
    private bool isRetrying;
    private string runSupplierName = string.Empty;
    private string runAccountName = string.Empty;
    private bool runFromTill;
    private Guid? runAccountUid;
    private bool runBusy;

    /// <summary>Asks the view to bring the supplier and payment card into sight.</summary>
    public event EventHandler? PurchaseAttentionRequested;

    public BulkCreatePageViewModel(
        BulkCreatePageServices services,
        BulkCreateGridViewModel grid,
        BulkCreateDraftStore drafts,
        ILocaliser localiser,
        IValueFormatter formatter)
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
        Grid = grid;
        Purchase = new BulkCreatePurchaseCardViewModel(localiser, formatter, services, grid.Currency);
        Purchase.PanelChanged += (_, _) => NotifyDialogs();
        Purchase.FiguresChanged += OnPurchaseFiguresChanged;
        Grid.UseLibrarySuggestions(services.SuggestFromLibrary);
        List<SalesCommand> bindings =
        [
            SalesCommand.BulkEditMenus,
            SalesCommand.BulkEditCopy,
            SalesCommand.BulkEditPaste,
            SalesCommand.BulkEditUndo,
            SalesCommand.BulkEditRedo,
            SalesCommand.BulkEditChangeSelected,
            SalesCommand.BulkEditNextRefusal,
            SalesCommand.PageSave,
            SalesCommand.PageFind,
            SalesCommand.BulkEditFillDown,
        ];
        optionsPanel = services.CreateOptionsPanel?.Invoke();
        if (optionsPanel is not null)
        {
            bindings.Add(SalesCommand.BulkCreateOptions);
        }

        PageKeys = new PageKeys(localiser, "bulk-edit", [.. bindings]);
        if (optionsPanel is not null)
        {
            optionsPanel.PropertyChanged += OnOptionsPanelChanged;
            Grid.OptionsRequested += OnOptionsRequested;
        }

        Grid.Changed += OnGridChanged;
        Grid.ColumnsPanel.PropertyChanged += OnColumnsPanelChanged;
        Grid.ChangeDialog.PropertyChanged += OnChangeDialogChanged;
        Resolve();
    }

    /// <summary>Asks the view to commit the cell being edited.</summary>
    public event EventHandler? CommitEditRequested;

    /// <summary>Asks the view to move the focus to the find box.</summary>
    public event EventHandler? FocusFindRequested;

    /// <summary>The page's own keys.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The brand-new sheet this page fills in and posts.</summary>
    public BulkCreateGridViewModel Grid { get; }

    /// <summary>The review's lines under the two cards.</summary>
    public BatchCollection<BulkCreateLine> ReviewLines { get; } = [];

    /// <summary>The rows the review leaves out.</summary>
    public BatchCollection<BulkCreateLeftOut> ReviewLeftOut { get; } = [];

    /// <summary>The result's lines.</summary>
    public BatchCollection<BulkCreateLine> ResultLines { get; } = [];

    /// <summary>The rows the result keeps on the sheet.</summary>
    public BatchCollection<BulkCreateLeftOut> ResultKept { get; } = [];

    /// <summary>The families the review is creating.</summary>
    public BatchCollection<BulkCreateReviewFamily> ReviewFamilies { get; } = [];

    /// <summary>The families the review holds back.</summary>
    public BatchCollection<BulkCreateFamilyWait> ReviewFamilyWaits { get; } = [];

    /// <summary>The label of the key that toggles the menus.</summary>
    public string MenusKey { get; private set; } = string.Empty;

    /// <summary>The label of the key that asks for the review.</summary>
    public string ReviewKey { get; private set; } = string.Empty;

    /// <summary>The label of the key that goes back.</summary>
    public string BackKey { get; private set; } = string.Empty;

    /// <summary>The optional attributes' side drawer, created by the composition.</summary>
    internal IBulkCreateOptionsPanel? OptionsPanel => optionsPanel;

    /// <summary>Whether the optional attributes' drawer is open.</summary>
    public bool IsOptionsOpen => optionsPanel?.IsOpen == true;

    /// <summary>Whether that drawer is the panel on screen.</summary>
    public bool IsOptionsShowing => IsOptionsOpen && !IsAnyDialogOpen;

    /// <summary>The composition's way to turn that drawer into the screen's view.</summary>
    internal Func<IBulkCreateOptionsPanel, Control>? BuildOptionsView => services.BuildOptionsView;

    private void OnOptionsPanelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The drawer closing returns the panel the page was showing before it.
        if (e.PropertyName == nameof(IBulkCreateOptionsPanel.IsOpen))
        {
            NotifyDialogs();
        }
    }

    // {A} The one step showing.

    /// <summary>Which look is up.</summary>
    public BulkCreateStep Step => step;

    /// <summary>Whether the sheet is up.</summary>
    public bool IsSheet => step == BulkCreateStep.Sheet;

    /// <summary>Whether the review is up.</summary>
    public bool IsReview => step == BulkCreateStep.Review;

    /// <summary>Whether products are being made.</summary>
    public bool IsCreating => step == BulkCreateStep.Creating;

    /// <summary>Whether the outcome is up.</summary>
    public bool IsResult => step == BulkCreateStep.Result;

    // {A} The page as a whole.

    /// <summary>False while the page has nothing to offer, and says why on the sheet.</summary>
    public bool IsUsable => notice.Length == 0;

    /// <summary>Whether there is something to say in place of the work.</summary>
    public bool HasNotice => notice.Length > 0;

    /// <summary>Why this page has nothing to offer, rendered and composed.</summary>
    public string NoticeText => notice;

    /// <summary>Whether the sheet is drawn under the page's heading.</summary>
    public bool ShowsSheet => IsSheet && IsUsable;

    /// <summary>True while this page hides the menus; the shell paints no top-bar strip now.</summary>
    public bool HidesMenus => ShowsSheet;

    /// <inheritdoc />
    public event EventHandler? HidesMenusChanged;

    /// <summary>Whether there is a heading strip worth painting.</summary>
    public bool HasTopBar => (IsSheet || IsReview) && IsUsable;

    // {R} The page.

    /// <summary>Where this page lives.</summary>
    public NavigationDestination Destination => NavigationDestination.ProductsBulkCreate;

    /// <summary>The strip meaning this page holds, in the locale.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>How much this page has written, worded for the count chip.</summary>
    public string FilledText => localiser.Plural(BulkCreateStringKeys.PageFilled, Grid.FilledCount, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(Grid.FilledCount),
    });

    /// <summary>How much the sheet is refusing, worded for the count chip.</summary>
    public string RefusedText => localiser.Plural(BulkCreateStringKeys.PageRefused, Grid.RefusalCount, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(Grid.RefusalCount),
    });

    /// <summary>Whether the sheet holds any rows.</summary>
    public bool HasRows => Grid.HasRows;

    /// <summary>Whether there is nothing here to clear.</summary>
    public bool NoRows => !Grid.HasRows;

    /// <summary>Whether the sheet is refusing anything.</summary>
    public bool HasRefusals => Grid.HasRefusals;

    /// <summary>Whether the review may be asked for.</summary>
    public bool CanReview => IsSheet && Grid.HasRows;

    /// <summary>Whether the sheet may be started again.</summary>
    public bool CanClear => IsSheet && Grid.HasRows;

    /// <summary>Whether this entry was opened with a draft to offer, and the sheet is empty and waiting.</summary>
    public bool HasDraftOffer => offeredDraft is not null && IsSheet && !Grid.HasRows && IsUsable;

    /// <summary>The offer's line, shown with keeping and throwing away.</summary>
    public string DraftOfferText => offeredDraft is null
        ? string.Empty
        : localiser.Plural(BulkCreateStringKeys.PageDraft, offeredDraft.RowCount, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(offeredDraft.RowCount),
            ["time"] = formatter.DateAndTime(offeredDraft.SavedAt),
        });

    /// <summary>True while the page's content may still be cached while hidden.</summary>
    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    // {P} The columns the sheet reads from the library, off the UI thread,
    //     with the unit's word for putting back. A failure is the screen's
    //     statement, not code's, and the sheet behind it still works.
    /// <summary>Reads and draws what this sheet needs.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The page loads once; later showings refresh in OnShown.
        if (loaded)
        {
            return;
        }

        loaded = true;
        try
        {
            // Column preparation is awaited before the shop is primed, and a guard refusal stops
            // loading before anything else is read.
            await services.PrepareColumns().ConfigureAwait(true);
            GuardVerdict verdict = await Grid.PrimeShopAsync(cancellationToken).ConfigureAwait(true);
            if (verdict != GuardVerdict.Executed)
            {
                SetNotice(GuardText(verdict));
                return;
            }

            // The reads that can block are done together on the pool and applied on the UI thread
            // once they are back.
            var (pieceUnitName, access, taxes, choices, vocabulary) = await Task.Run(
                () => (services.PieceUnitName(), services.ReadAccess(), services.ReadCategoryTaxes?.Invoke(), services.ReadChoices?.Invoke(), ReadOptionVocabulary()),
                cancellationToken).ConfigureAwait(true);
            Grid.Prepare(pieceUnitName, access, taxes, choices);
            // Without an options panel there is no vocabulary, and the grid keeps none.
            if (vocabulary is not null)
            {
                Grid.UseOptionVocabulary(vocabulary);
                optionsPanel?.Prepare(vocabulary);
            }

            await OfferDraftAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            // The sheet behind it still works; the heads just stay as the file left them.
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.ReadFailed));
        }
    }

    /// <summary>Subscribes to the unsaved-data question for as long as the page is on screen.</summary>
    public void OnShown(bool firstTime)
    {
        // Registering with ??= keeps one registration however many times the page is shown.
        leaveRegistration ??= services.DraftLeave?.Register(this);
        // The first showing is already covered by LoadAsync, so only later showings refresh.
        if (firstTime)
        {
            return;
        }

        if (IsSheet && IsUsable)
        {
            KeptPageRefresh.RunAsync(async () =>
            {
                // The shop's own columns and the live access, so showing the page again shows what
                // happens now, not what the heads on it were drawn with the last time.
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(shownLifetime.Token, lifetime.Token);
                GuardVerdict verdict = await Grid.PrimeShopAsync(linked.Token).ConfigureAwait(true);
                if (verdict != GuardVerdict.Executed)
                {
                    SetNotice(GuardText(verdict));
                    return;
                }

                if (services.ReadChoices is { } read)
                {
                    BulkCreateChoiceLists choices = await Task.Run(read).ConfigureAwait(true);
                    Grid.UseChoices(choices);
                }
                if (services.ReadCategoryTaxes is { } readTaxes)
                {
                    IReadOnlyDictionary<string, decimal> taxes = await Task.Run(readTaxes).ConfigureAwait(true);
                    Grid.UseCategoryTaxes(taxes);
                }

                await RefreshOptionVocabularyAsync().ConfigureAwait(true);
            });
        }
    }

    /// <summary>Lets go of the unsaved-data question, and puts the sheet back up once the page is left.</summary>
    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        Grid.CancelSuggestions();
        optionsPanel?.Close();
        // While a create is running the step is left alone, so the run's result is still painted
        // when it ends.
        stepEnding.Hidden(
            isCreating,
            () =>
            {
                // The old shown-lifetime is replaced before it is cancelled, so work that starts
                // next already takes the new token.
                CancellationTokenSource previous = shownLifetime;
                shownLifetime = new CancellationTokenSource();
                previous.Cancel();
                previous.Dispose();
                // A review or result does not outlive leaving the page; the sheet is up when it is
                // shown again.
                if (!isCreating && step is BulkCreateStep.Review or BulkCreateStep.Result)
                {
                    SetStep(BulkCreateStep.Sheet);
                }
            });
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Cancel comes before dispose so awaiting work sees cancellation rather than an object
        // that has already been disposed.
        lifetime.Cancel();
        lifetime.Dispose();
        shownLifetime.Cancel();
        shownLifetime.Dispose();
        creation?.Dispose();
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        Grid.Changed -= OnGridChanged;
        Grid.ColumnsPanel.PropertyChanged -= OnColumnsPanelChanged;
        Grid.ChangeDialog.PropertyChanged -= OnChangeDialogChanged;
        Purchase.FiguresChanged -= OnPurchaseFiguresChanged;
        Purchase.Dispose();
        if (optionsPanel is not null)
        {
            Grid.OptionsRequested -= OnOptionsRequested;
            optionsPanel.PropertyChanged -= OnOptionsPanelChanged;
        }
    }

    /// <summary>The clipboard the host offers a page that may read one.</summary>
    public void AttachClipboard(Func<string, Task> write, Func<Task<string?>> read)
    {
        writeClipboard = write;
        readClipboard = read;
    }

    /// <summary>Toggles the shared menu strip.</summary>
    public void ToggleMenus() => services.ToggleMenus();

    /// <summary>Leaves the review, the result, or the retry card for the sheet.</summary>
    public void BackToSheet() => SetStep(BulkCreateStep.Sheet);

    // {R} Reviewing is a trial: it spends nothing and writes nothing.
    /// <summary>Asks the shop what the sheet would do, and looks back at it.</summary>
    public async Task ReviewAsync(CancellationToken cancellationToken = default)
    {
        if (!CanReview)
        {
            if (IsSheet)
            {
                services.Notifier.Info(localiser.Text(BulkCreateStringKeys.NothingToCreate));
            }

            return;
        }

        SetStep(BulkCreateStep.Review);
        ReviewLines.Clear();
        ReviewLeftOut.Clear();
        SetReviewing(true);
        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shownLifetime.Token, lifetime.Token);
            // refreshShop: true has the check read the shop again, so the review reflects what now
            // exists.
            BulkCreateCheckCall call = await Grid.CheckNowAsync(refreshShop: true, linked.Token).ConfigureAwait(true);
            // A refused guard sets the notice and goes back to the sheet, with no partial review
            // left up.
            if (call.Verdict != GuardVerdict.Executed)
            {
                SetNotice(GuardText(call.Verdict));
                SetStep(BulkCreateStep.Sheet);
                return;
            }

            BuildReview(call.Check ?? BulkCreateCheck.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.CheckFailed));
            SetStep(BulkCreateStep.Sheet);
        }
        finally
        {
            SetReviewing(false);
        }
    }

    // {R} One question, then out with the sheet. Asked only where there is
    //     something to give up.
    /// <summary>Gives the sheet up, after asking once.</summary>
    public async Task ClearAsync()
    {
        if (!CanClear)
        {
            return;
        }

        string text = localiser.Plural(BulkCreateStringKeys.ClearText, Grid.FilledCount, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(Grid.FilledCount),
        });
        if (HasRetry)
        {
            text += " " + localiser.Text(BulkCreateBoughtStringKeys.ClearRetryNote);
        }

        bool confirmed = await AskAsync(
            localiser.Text(BulkCreateStringKeys.ClearTitle),
            text,
            localiser.Text(BulkCreateStringKeys.ClearConfirm)).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        Grid.StartAgain();
        ForgetPurchase();
    }

    /// <summary>Brings the sheet carried over into the app back, and warns when some of it was lost.</summary>
    public void OpenDraft()
    {
        BulkCreateDraft? draft = offeredDraft;
        if (draft is null)
        {
            return;
        }

        int restored = Grid.RestoreDraft(draft);
        offeredDraft = null;
        NotifyDraft();
        // Rows the grid could not restore are counted and reported once, not named.
        if (restored < draft.RowCount)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.DraftLost));
        }
    }

    /// <summary>Throws the carried-over sheet away.</summary>
    public void DiscardDraft()
    {
        drafts.Clear();
        offeredDraft = null;
        NotifyDraft();
    }

    // {W} A sheet carried out of the app waits to be asked about at entry, and never replaces
    //     what is already on it. Reading it stays off the UI thread.
    private async Task OfferDraftAsync(CancellationToken cancellationToken)
    {
        // A draft is never offered over rows already on the sheet.
        if (Grid.HasRows)
        {
            return;
        }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shownLifetime.Token, lifetime.Token);
        BulkCreateDraft? draft = await Task.Run(drafts.TryRead, linked.Token).ConfigureAwait(true);
        // An empty draft is treated as no draft.
        offeredDraft = draft is { RowCount: > 0 } ? draft : null;
        NotifyDraft();
    }

    private void NotifyDraft()
    {
        Notify(nameof(HasDraftOffer));
        Notify(nameof(DraftOfferText));
    }

    // {L} Why the page will take nothing, and the notice that replaces it.
    private void SetNotice(string text)
    {
        // HidesMenus is captured before the change, so the shell hears of it only when it really
        // flips.
        bool before = HidesMenus;
        notice = text;
        Notify(nameof(NoticeText));
        Notify(nameof(HasNotice));
        Notify(nameof(IsUsable));
        Notify(nameof(ShowsSheet));
        Notify(nameof(HasTopBar));
        Notify(nameof(HidesMenus));
        RaiseHidesMenusIfChanged(before);
    }

    private void SetStep(BulkCreateStep next)
    {
        if (step == next)
        {
            return;
        }

        bool before = HidesMenus;
        step = next;
        // An empty property name tells bindings that everything changed, since nearly every
        // property depends on the step.
        Notify(string.Empty);
        RaiseHidesMenusIfChanged(before);
    }

    private void RaiseHidesMenusIfChanged(bool before)
    {
        if (before != HidesMenus)
        {
            HidesMenusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The one place a key is read.</summary>
    public BulkEditKeyResult HandleKey(Key key, KeyModifiers modifiers, string? editorText, bool textFocused = false)
    {
        // While any dialog or drawer is up no page key is handled, so the drawer keeps its own
        // keys.
        if (IsAnyDialogOpen || IsOptionsOpen || IsSupplierOpen)
        {
            return BulkEditKeyResult.NotHandled;
        }

        if (PageKeys.Matches(SalesCommand.BulkEditMenus, key, modifiers))
        {
            ToggleMenus();
            return BulkEditKeyResult.Handled;
        }

        if (IsReview)
        {
            if (PageKeys.Matches(SalesCommand.PageSave, key, modifiers))
            {
                if (CanCreate)
                {
                    // The create runs on the page's lifetime, so leaving the page ends it, not the
                    // key press.
                    _ = CreateAsync(lifetime.Token);
                }
                return BulkEditKeyResult.Handled;
            }

            if (key == Key.Escape && modifiers == KeyModifiers.None)
            {
                BackToSheet();
                return BulkEditKeyResult.Handled;
            }

            return BulkEditKeyResult.NotHandled;
        }

        if (!IsSheet || !IsUsable)
        {
            return BulkEditKeyResult.NotHandled;
        }

        var editing = editorText != null;
        if (PageKeys.Matches(SalesCommand.PageSave, key, modifiers))
        {
            _ = ReviewAsync(lifetime.Token);
            // When a cell is being edited the editor is asked to close, so its text is committed
            // before the review reads the sheet.
            return editing ? BulkEditKeyResult.HandledCloseEditor : BulkEditKeyResult.Handled;
        }

        if (PageKeys.Matches(SalesCommand.BulkEditFillDown, key, modifiers))
        {
            // A focused text box that is not the cell editor keeps the key as its own.
            if (textFocused && !editing)
            {
                return BulkEditKeyResult.NotHandled;
            }

            // The text in the editor is used while editing, so the fill takes the value being
            // typed rather than the cell's old one.
            Grid.FillSelection(editorText ?? Grid.ActiveValueText);
            return editing ? BulkEditKeyResult.HandledCloseEditor : BulkEditKeyResult.Handled;
        }

        if (PageKeys.Matches(SalesCommand.PageFind, key, modifiers))
        {
            FocusFindRequested?.Invoke(this, EventArgs.Empty);
            return BulkEditKeyResult.HandledFocusFind;
        }

        if (optionsPanel is not null && PageKeys.Matches(SalesCommand.BulkCreateOptions, key, modifiers))
        {
            if (editing)
            {
                // The cell being edited is committed first, so the drawer opens on the value just
                // typed.
                CommitEditRequested?.Invoke(this, EventArgs.Empty);
            }
            Grid.RequestOptions();
            return BulkEditKeyResult.Handled;
        }

        // Every key below acts on the selection, so none of them is taken from a cell editor or a
        // text box.
        if (editing || textFocused)
        {
            return BulkEditKeyResult.NotHandled;
        }

        if (PageKeys.Matches(SalesCommand.BulkEditFillDown, key, modifiers))
        {
            Grid.FillDown();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditUndo, key, modifiers))
        {
            Grid.Undo();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditRedo, key, modifiers))
        {
            Grid.Redo();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditChangeSelected, key, modifiers))
        {
            Grid.OpenChangeSelected();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditNextRefusal, key, modifiers))
        {
            Grid.NextRefusal();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditCopy, key, modifiers))
        {
            _ = CopyAsync();
        }
        else if (PageKeys.Matches(SalesCommand.BulkEditPaste, key, modifiers))
        {
            _ = PasteAsync();
        }
        else
        {
            return BulkEditKeyResult.NotHandled;
        }

        return BulkEditKeyResult.Handled;
    }

    private async Task CopyAsync()
    {
        if (writeClipboard is not null)
        {
            await writeClipboard(Grid.CopySelection()).ConfigureAwait(true);
        }
    }

    private async Task PasteAsync()
    {
        if (readClipboard is not null)
        {
            string? text = await readClipboard().ConfigureAwait(true);
            if (text is { Length: > 0 })
            {
                await Grid.PasteAsync(text).ConfigureAwait(true);
            }
        }
    }

    protected override void Resolve()
    {
        MenusKey = PageKeys.Label(SalesCommand.BulkEditMenus);
        ReviewKey = PageKeys.Label(SalesCommand.PageSave);
        BackKey = localiser.Text(BulkEditGridStringKeys.KeysEsc);
        Grid.KeyHints = string.Empty;
        Grid.FindKeyHint = PageKeys.Label(SalesCommand.PageFind);
        Grid.ChangeKeyHint = PageKeys.Label(SalesCommand.BulkEditChangeSelected);
        if (optionsPanel is not null)
        {
            Grid.OptionsKeyHint = PageKeys.Label(SalesCommand.BulkCreateOptions);
        }
        Grid.FillSelectionKeyHint = PageKeys.Label(SalesCommand.BulkEditFillDown);
        optionsPanel?.Refresh();
        Purchase.Refresh();
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = localiser.Text(BulkCreateStringKeys.PageTitle),
            ["menus"] = localiser.Text(BulkCreateStringKeys.PageMenus),
            ["menus_name"] = localiser.Text(BulkCreateStringKeys.PageMenusName),
            ["review"] = localiser.Text(BulkCreateStringKeys.PageReview),
            ["back"] = localiser.Text(BulkCreateStringKeys.PageBack),
            ["go_to"] = localiser.Text(BulkCreateStringKeys.PageGoTo),
            ["clear"] = localiser.Text(BulkCreateStringKeys.PageClear),
            ["remove_ticked"] = localiser.Text(BulkCreateStringKeys.RemoveTicked),
            ["step_review"] = localiser.Text(BulkCreateStringKeys.PageStepReview),
            ["lead"] = localiser.Text(BulkCreateStringKeys.PageLead),
            ["draft_open"] = localiser.Text(BulkCreateStringKeys.PageDraftOpen),
            ["draft_discard"] = localiser.Text(BulkCreateStringKeys.PageDraftDiscard),
            ["dialog_name"] = localiser.Text(BulkCreateStringKeys.PageDialogName),
            ["leave_title"] = localiser.Text(BulkCreateStringKeys.LeaveTitle),
            ["leave_shop"] = localiser.Text(BulkCreateStringKeys.LeaveShop),
            ["leave_detail"] = localiser.Text(BulkCreateStringKeys.LeaveDetail),
            ["leave_discard"] = localiser.Text(BulkCreateStringKeys.LeaveDiscard),
            ["leave_keep_editing"] = localiser.Text(BulkCreateStringKeys.LeaveKeepEditing),
            ["leave_leave"] = localiser.Text(BulkCreateStringKeys.LeaveLeave),
            ["key_esc"] = localiser.Text(BulkEditGridStringKeys.KeysEsc),
            ["key_enter"] = localiser.Text(BulkEditGridStringKeys.KeysEnter),
            ["review_heading"] = localiser.Text(BulkCreateStringKeys.ReviewHeading),
            ["review_left_out"] = localiser.Text(BulkCreateStringKeys.ReviewLeftOutHeading),
            ["review_promise"] = localiser.Text(BulkCreateStringKeys.ReviewPromise),
            ["review_checking"] = localiser.Text(BulkCreateStringKeys.ReviewChecking),
            ["stop"] = localiser.Text(BulkCreateStringKeys.Stop),
            ["stop_name"] = localiser.Text(BulkCreateStringKeys.StopName),
            ["creating"] = localiser.Text(BulkCreateStringKeys.Creating),
            ["result_kept"] = localiser.Text(BulkCreateStringKeys.ResultKeptHeading),
            ["result_show"] = localiser.Text(BulkCreateStringKeys.ResultShow),
            ["result_edit"] = localiser.Text(BulkCreateStringKeys.ResultEdit),
            ["result_print"] = localiser.Text(BulkCreateStringKeys.ResultPrint),
            ["result_add_more"] = localiser.Text(BulkCreateStringKeys.ResultAddMore),
            ["review_col_product"] = localiser.Text(BulkCreateOptionsStringKeys.ReviewColumnProduct),
            ["review_col_options"] = localiser.Text(BulkCreateOptionsStringKeys.ReviewColumnOptions),
            ["review_col_price"] = localiser.Text(BulkCreateOptionsStringKeys.ReviewColumnPrice),
            ["review_col_stock"] = localiser.Text(BulkCreateOptionsStringKeys.ReviewColumnStock),
            ["review_col_cost"] = localiser.Text(BulkCreateOptionsStringKeys.ReviewColumnCost),
        };
        Grid.Refresh();
    }

    private void OnGridChanged(object? sender, EventArgs e)
    {
        Notify(nameof(FilledText));
        Notify(nameof(RefusedText));
        Notify(nameof(HasRows));
        Notify(nameof(NoRows));
        Notify(nameof(HasRefusals));
        Notify(nameof(CanReview));
        Notify(nameof(CanClear));
        Notify(nameof(HasDraftOffer));
    }

    // {D} Only one drawer is up at a time, so the modal scrim and the side panel never stack, and every
    //     drawer sits above the sheet whether or not a menu is also open over it.
    /// <summary>The modal question's content, or <see langword="null"/> when none is up.</summary>
    public ConsequenceDialogViewModel? Question => question;

    /// <summary>Whether the modal question is up.</summary>
    public bool IsQuestionOpen => question is not null;

    /// <summary>Whether the leave-anyway question is up.</summary>
    public bool IsLeaveOpen => isLeaveOpen;

    /// <summary>Whether the column edit drawer is up.</summary>
    public bool IsChangeOpen => Grid.ChangeDialog.IsOpen;

    /// <summary>Whether anything over the sheet has been asked.</summary>
    public bool IsAnyDialogOpen => question is not null || isLeaveOpen || IsChangeOpen;

    /// <summary>Whether the column drawer is what is held against the sheet.</summary>
    public bool IsColumnsShowing => Grid.ColumnsPanel.IsOpen && !IsAnyDialogOpen && !IsOptionsOpen;

    /// <summary>Whether anything is held against the sheet.</summary>
    public bool IsDialogHostOpen => IsAnyDialogOpen || Grid.ColumnsPanel.IsOpen || IsOptionsOpen || IsSupplierOpen;

    /// <summary>Where the open panel sits: centred for a question, at the edge for a drawer.</summary>
    public ModalDialogPlacement DialogPlacement => IsAnyDialogOpen
        ? ModalDialogPlacement.Centre
        : ModalDialogPlacement.InlineEnd;

    /// <summary>How narrow it may be.</summary>
    public double DialogMinWidth => DialogMaxWidth;

    /// <summary>How wide it may be.</summary>
    public double DialogMaxWidth => IsChangeOpen
        ? SupplierPanelWidth
        : IsAnyDialogOpen
            ? 620
            : IsSupplierOpen
                ? SupplierPanelWidth
                : IsOptionsOpen ? OptionsDrawerWidth : 460;

    /// <summary>What is asked for, for an assistant reading the screen.</summary>
    public string ActiveDialogName => isLeaveOpen
        ? localiser.Text(BulkCreateStringKeys.LeaveTitle)
        : question is not null
            ? question.Title
            : IsChangeOpen
                ? Grid.ChangeDialog.Title
                : IsSupplierOpen
                    ? Purchase.Panel.Title
                    : IsOptionsOpen
                        ? OptionsDrawerName
                        : Grid.ColumnsPanel.IsOpen
                            ? Grid.ColumnsPanel.Words["title"]
                            : string.Empty;

    /// <summary>The leave question's lead, naming what the answer gives up.</summary>
    public string LeaveLead => localiser.Plural(BulkCreateStringKeys.LeaveLead, Grid.FilledCount, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(Grid.FilledCount),
    });

    /// <summary>Whether the sheet holds anything, the only thing a leave question is about.</summary>
    public bool IsDirty => Grid.HasRows;

    /// <summary>Closes any drawer and asks before anything else is shown.</summary>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);

        if (Grid.ColumnsPanel.IsOpen)
        {
            Grid.ColumnsPanel.Close();
        }
        optionsPanel?.Close();
        if (Purchase.IsPanelOpen)
        {
            Purchase.Panel.Close();
        }
        Grid.ChangeDialog.Cancel();
        leaveContinuation = proceed;
        // A second leave request only swaps the continuation; the question already up stays and
        // will run the newest one.
        if (isLeaveOpen)
        {
            return;
        }

        // Opening the leave question answers any open question no, so the modal scrim never holds
        // two.
        pendingAnswer?.TrySetResult(false);
        pendingAnswer = null;
        question = null;
        isLeaveOpen = true;
        NotifyDialogs();
    }

    /// <summary>Leaving and giving the sheet up.</summary>
    public void LeaveDiscard()
    {
        Grid.StartAgain();
        FinishLeave(proceed: true);
    }

    /// <summary>Stays.</summary>
    public void LeaveKeepEditing() => FinishLeave(proceed: false);

    /// <summary>Leaving and keeping what is there to carry out again.</summary>
    public void LeaveKeepThem()
    {
        Grid.FlushDraft();
        FinishLeave(proceed: true);
    }

    private void FinishLeave(bool proceed)
    {
        if (!isLeaveOpen)
        {
            return;
        }

        // The continuation is taken and cleared before the dialogs are notified, so a handler that
        // asks to leave again cannot run the old one.
        Action? continuation = leaveContinuation;
        leaveContinuation = null;
        isLeaveOpen = false;
        NotifyDialogs();
        if (proceed)
        {
            continuation?.Invoke();
        }
    }

    internal Task<bool> AskAsync(string title, string text, string confirm, string? cancel = null, bool destructive = true)
    {
        // A second question while one is already up ends the first as a no, never as a hang.
        pendingAnswer?.TrySetResult(false);
        // Continuations run asynchronously, so the awaiting code does not run inside the dialog's
        // button handler while CloseQuestion is still changing state.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingAnswer = answer;
        question = new ConsequenceDialogViewModel(localiser, new ConsequenceDialogContent(
            title, text,
            confirm,
            cancel ?? localiser.Text(BulkCreateStringKeys.KeepEditing),
            IsDestructive: destructive),
            () =>
            {
                CloseQuestion(answer, true);
                return Task.CompletedTask;
            },
            () => CloseQuestion(answer, false));
        NotifyDialogs();
        return answer.Task;
    }

    private void CloseQuestion(TaskCompletionSource<bool> answer, bool value)
    {
        // Only the question still showing clears the dialog; an answer to a question that was
        // already replaced completes its task and leaves the newer one up.
        if (ReferenceEquals(pendingAnswer, answer))
        {
            pendingAnswer = null;
            question = null;
            NotifyDialogs();
        }
        answer.TrySetResult(value);
    }

    /// <summary>Dismisses whatever dialog is up (Escape).</summary>
    public void DismissDialog()
    {
        if (isLeaveOpen)
        {
            LeaveKeepEditing();
            return;
        }
        // Escape closes the top layer only: leave, question, change, supplier, options, then
        // columns.
        if (question is not null && pendingAnswer is { } answer)
        {
            CloseQuestion(answer, false);
            return;
        }

        if (IsChangeOpen)
        {
            Grid.ChangeDialog.Cancel();
            return;
        }
        if (IsSupplierOpen)
        {
            Purchase.Panel.RequestClose();
            return;
        }
        if (IsOptionsOpen)
        {
            optionsPanel?.Dismiss();
            return;
        }
        Grid.ColumnsPanel.Close();
    }

    private string OptionsDrawerName => localiser.Text(BulkCreateOptionsStringKeys.Button);

    private void OnOptionsRequested(object? sender, BulkCreateOptionsRequestedEventArgs request)
    {
        OpenOptions(request.VisibleRow);
    }

    /// <summary>Opens the drawer the column cell's link asks for, under the rule the cell was marked by.</summary>
    internal void OpenOptions(int visibleRow)
    {
        IBulkCreateOptionsPanel? panel = optionsPanel;
        // Only one drawer at a time, only on the sheet and only when the page is usable.
        if (panel is null || !IsSheet || !IsUsable || IsAnyDialogOpen || panel.IsOpen)
        {
            return;
        }

        BulkCreateGridViewModel sheet = Grid;
        BulkCreateOptionsTarget? target = sheet.TargetOf(visibleRow, out ResourceKey? refusal);
        if (target is null)
        {
            if (refusal is { } key)
            {
                services.Notifier.Info(localiser.Text(key));
            }

            return;
        }

        // The columns drawer closes before the options drawer opens, so the two never stack.
        if (Grid.ColumnsPanel.IsOpen)
        {
            Grid.ColumnsPanel.Close();
        }

        panel.Open(target, sheet);
    }

    private BulkCreateOptionVocabulary? ReadOptionVocabulary() => optionsPanel is null ? null : services.ReadOptionVocabulary?.Invoke();

    private async Task RefreshOptionVocabularyAsync()
    {
        if (optionsPanel is null || services.ReadOptionVocabulary is null)
        {
            return;
        }

        BulkCreateOptionVocabulary? vocabulary = await Task.Run(ReadOptionVocabulary).ConfigureAwait(true);
        if (vocabulary is null)
        {
            // A failed read leaves the last vocabulary in place.
            return;
        }

        Grid.UseOptionVocabulary(vocabulary);
        IBulkCreateOptionsPanel? panel = optionsPanel;
        // An open drawer keeps the vocabulary it opened with; only a closed one takes the new one.
        if (panel is { IsOpen: false })
        {
            panel.Prepare(vocabulary);
        }
    }

    private void OnColumnsPanelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty name means everything changed, so it is treated like an IsOpen change.
        if (e.PropertyName is nameof(BulkEditColumnsPanelModel.IsOpen) or "")
        {
            NotifyDialogs();
        }
    }

    private void OnChangeDialogChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BulkEditChangeModel.IsOpen) or "")
        {
            NotifyDialogs();
        }
    }

    private void NotifyDialogs()
    {
        Notify(nameof(Question));
        Notify(nameof(IsQuestionOpen));
        Notify(nameof(IsLeaveOpen));
        Notify(nameof(IsChangeOpen));
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsColumnsShowing));
        Notify(nameof(IsOptionsOpen));
        Notify(nameof(IsOptionsShowing));
        Notify(nameof(IsSupplierOpen));
        Notify(nameof(IsDialogHostOpen));
        Notify(nameof(CanRetry));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogMinWidth));
        Notify(nameof(DialogMaxWidth));
        Notify(nameof(ActiveDialogName));
        Notify(nameof(LeaveLead));
    }

    private enum PurchaseChoice
    {
        None,
        PayLater,
        PayAnyway,
    }

    // {D} Who is asking the bill out of the till, and from which: the card the review
    //     shows, the figures it reads and the section this bill is bought to.

    /// <summary>Who everything bought in this sheet will be bought of, and how it will be paid for.</summary>
    public BulkCreatePurchaseCardViewModel Purchase { get; }

    /// <summary>Whether a purchase is waiting to be asked for again.</summary>
    public bool HasRetry => pendingPurchase is not null;

    /// <summary>Whether the retry banner is shown over the sheet.</summary>
    public bool ShowsRetryBanner => HasRetry && IsSheet && IsUsable;

    /// <summary>Whether the retry panel is shown on the result.</summary>
    public bool ShowsRetryPanel => HasRetry && IsResult;

    /// <summary>Whether the purchase is being asked for again now.</summary>
    public bool IsRetrying => isRetrying;

    /// <summary>Whether the purchase may be asked for again now.</summary>
    public bool CanRetry => HasRetry && !isRetrying && !runBusy && !IsAnyDialogOpen && services.RetryPurchase is not null;

    /// <summary>The retry card's title.</summary>
    public string RetryTitleText => localiser.Text(BulkCreateBoughtStringKeys.RetryTitle);

    /// <summary>The retry card's text, counting the lines still to be billed.</summary>
    public string RetryBodyText => localiser.Plural(BulkCreateBoughtStringKeys.RetryText, pendingPurchase?.Lines.Count ?? 0, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(pendingPurchase?.Lines.Count ?? 0),
    });

    /// <summary>The retry button's text.</summary>
    public string RetryButtonText => localiser.Text(isRetrying ? BulkCreateBoughtStringKeys.RetryWorking : BulkCreateBoughtStringKeys.RetryButton);

    /// <summary>The text of the link that opens the retry.</summary>
    public string RetryOpenText => localiser.Text(BulkCreateBoughtStringKeys.RetryOpen);

    /// <summary>Whether the supplier panel is open.</summary>
    public bool IsSupplierOpen => Purchase.IsPanelOpen;

    /// <summary>Keeps the create button's text in step with the purchase's figures.</summary>
    private void OnPurchaseFiguresChanged(object? sender, EventArgs e) => Notify(nameof(CreateText));

    /// <summary>The create button's text, with the purchase's value when something is bought.</summary>
    public string CreateText => !Purchase.IsNeeded || Purchase.IsRetry || reviewProducts <= 0
        ? localiser.Plural(BulkCreateStringKeys.PageCreate, reviewProducts, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(reviewProducts),
        })
        : localiser.Plural(BulkCreateBoughtStringKeys.CreateWithPurchase, reviewProducts, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(reviewProducts),
            ["value"] = formatter.Amount(Purchase.Total),
        });

    /// <summary>Whether the card is shown, past a trial that was actually clean.</summary>
    public bool ShowsPurchaseCard => IsReviewed && Purchase.IsNeeded && !Purchase.IsRetry;

    /// <summary>Whether the trial is still being read.</summary>
    public bool IsReviewing => isReviewing;

    /// <summary><c>false</c> until the rest of the trial is read.</summary>
    public bool IsReviewed => IsReview && !isReviewing;

    /// <summary>Whether the products may be made now.</summary>
    public bool CanCreate => IsReview && !isReviewing && !isCreating && !runBusy && reviewReady > 0;

    private void SetReviewing(bool value)
    {
        isReviewing = value;
        Notify(nameof(IsReviewing));
        Notify(nameof(IsReviewed));
        Notify(nameof(ShowsPurchaseCard));
        Notify(nameof(ShowsReviewDetails));
        Notify(nameof(CanCreate));
    }

    private void BuildReview(BulkCreateCheck check)
    {
        reviewReady = check.Ready;
        // Options are counted in Ready, so the product figure takes them off; with 12 ready of
        // which 8 are options it reads 4, and never goes below zero.
        reviewProducts = Math.Max(0, check.Ready - check.OptionsReady);
        reviewOptions = check.OptionsReady;
        reviewAttention = 0;
        Dictionary<int, BulkCreateEntry> entries = Grid.BuildCheckRequest().Entries.ToDictionary(each => each.RowKey);
        HashSet<int> optionRows = entries.Values
            .Where(each => each.Family is { IsHead: false })
            .Select(each => each.RowKey)
            .ToHashSet();
        // Only rows outside option families are counted as needing a fix when options are present,
        // so a blocked option is counted once, under its family, not again here.
        int optionFixes = check.Rows.Count(each => each.Class == BulkCreateRowClass.NeedsAttention && !optionRows.Contains(each.RowKey));
        int optionHolds = check.Rows.Count(each => each.Class == BulkCreateRowClass.Duplicate && !optionRows.Contains(each.RowKey));
        var lines = new List<BulkCreateLine>();
        // A refusal, or a sheet with nothing ready, needing attention or duplicated, is shown as a
        // single warning line and no more.
        if (check.Refusal != ImportRefusal.None || check.Ready + check.NeedsAttention + check.Duplicates == 0)
        {
            lines.Add(new(localiser.Text(BulkCreateStringKeys.ReviewNothing), IsWarning: true));
        }
        else
        {
            // Without options the checker's own counts are used as they stand.
            reviewAttention = check.OptionsReady > 0 ? optionFixes : check.NeedsAttention;
            AddWarning(lines, BulkCreateStringKeys.ReviewDuplicates, check.OptionsReady > 0 ? optionHolds : check.Duplicates);
            AddWarning(lines, BulkCreateStringKeys.ReviewNear, check.NearDuplicates);
            if (check.NearMatchLimited)
            {
                // The near-match limit is shown with a fixed count of 5000.
                lines.Add(new(localiser.Text(BulkCreateStringKeys.ReviewNearLimited, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(5000),
                }), IsWarning: false));
            }
            foreach (BulkCreateNewName attribute in check.NewCategories)
            {
                int products = ProductsUsing(attribute, check, entries);
                lines.Add(new(localiser.Plural(BulkCreateStringKeys.ReviewNewCategory, products,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = attribute.Name, ["count"] = formatter.Count(products) }), IsWarning: false));
            }
            foreach (BulkCreateNewName attribute in check.NewBrands)
            {
                lines.Add(new(localiser.Plural(BulkCreateStringKeys.ReviewNewBrand, attribute.Rows,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = attribute.Name, ["count"] = formatter.Count(attribute.Rows) }), IsWarning: false));
            }
            lines.AddRange(NewValueLines(check.NewValues, review: true));
            if (check.OpeningStockRows > 0)
            {
                // Amounts are rounded to four places, half away from zero, before they become
                // money; with 2.00005 that gives 2.0001.
                string amount = formatter.Amount(Money.FromDecimal(decimal.Round(check.OpeningStockValue, 4, MidpointRounding.AwayFromZero), Grid.Currency));
                lines.Add(new(localiser.Plural(BulkCreateStringKeys.ReviewStock, check.OpeningStockRows, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(check.OpeningStockRows),
                    ["value"] = amount,
                }), IsWarning: false));
            }
            AddBoughtReviewLine(lines, check);
            if (check.PackLevels > 0)
            {
                lines.Add(new(Counted(BulkCreateStringKeys.ReviewPacks, check.PackLevels), IsWarning: false));
            }
            if (check.BarcodesToIssue > 0)
            {
                lines.Add(new(localiser.Text(BulkCreateOptionsStringKeys.ReviewBarcodes, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(check.BarcodesToIssue),
                }), IsWarning: false));
            }
        }

        ReviewLines.ReplaceAll(lines);
        ReviewLeftOut.ReplaceAll(Grid.LeftOutRows(ListCap));

        BuildFamilyReview(check, entries);
        ShapePurchaseCard(check);

        // The left-out list is capped; the rest are counted in one line.
        int stillOut = check.NeedsAttention + check.Duplicates;
        if (stillOut > ListCap)
        {
            ReviewLines.Add(new(Counted(BulkCreateStringKeys.ReviewLeftOutMore, stillOut - ListCap), IsWarning: false));
        }

        Notify(nameof(CanCreate));
        Notify(nameof(CreateText));
        Notify(nameof(HasLeftOut));

        Notify(nameof(ReviewCreateFigure));
        Notify(nameof(ReviewCreateLabel));
        Notify(nameof(ReviewCreateDescription));
        Notify(nameof(ReviewCreateTone));
        Notify(nameof(ReviewCreateName));
        Notify(nameof(ReviewFixFigure));
        Notify(nameof(ReviewFixLabel));
        Notify(nameof(ReviewFixDescription));
        Notify(nameof(ReviewFixTone));
        Notify(nameof(ReviewFixName));
        Notify(nameof(ShowsReviewDetails));
    }

    private void AddWarning(List<BulkCreateLine> lines, ResourceKey key, int count)
    {
        if (count > 0)
        {
            lines.Add(new(Counted(key, count), IsWarning: true));
        }
    }

    private string Counted(ResourceKey key, int count) => localiser.Plural(key, count, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(count),
    });

    // {D} The two glanceable cards at the head of the review: how many lines
    //     would become new products, and how many were left out to be fixed.

    /// <summary>How many products the review is creating, left as the figure's digits.</summary>
    public string ReviewCreateFigure => formatter.Count(reviewProducts);

    /// <summary>The card's small label, plural-aware with the same count the figure uses.</summary>
    public string ReviewCreateLabel => localiser.Plural(BulkCreateStringKeys.ReviewCardCreateLabel, reviewProducts, null);

    /// <summary>The card's caption beneath the figure.</summary>
    public string ReviewCreateDescription => reviewProducts > 0
        ? reviewOptions > 0
            ? localiser.Plural(BulkCreateStringKeys.ReviewCardCreateOptions, reviewOptions, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(reviewOptions),
            })
            : localiser.Text(BulkCreateStringKeys.ReviewCardCreateReady)
        : localiser.Text(BulkCreateStringKeys.ReviewCardCreateNone);

    /// <summary>Green only where there is something to create; a review with nothing ready reads muted.</summary>
    public StatTone ReviewCreateTone => reviewProducts <= 0 ? StatTone.Muted : StatTone.Positive;

    /// <summary>Names what is to be created, worded here so a non-English locale is not left an English sentence.</summary>
    public string ReviewCreateName => reviewOptions <= 0
        ? Counted(BulkCreateStringKeys.ReviewReady, reviewProducts)
        : localiser.Plural(BulkCreateOptionsStringKeys.ReviewReadyWithOptions, reviewProducts, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["products"] = formatter.Count(reviewProducts),
            ["options"] = formatter.Count(reviewOptions),
        });

    /// <summary>How many needed a person to fix, left as the figure's digits.</summary>
    public string ReviewFixFigure => formatter.Count(reviewAttention);

    /// <summary>The attention card's small label, plural-aware with the same count the figure uses.</summary>
    public string ReviewFixLabel => localiser.Plural(BulkCreateStringKeys.ReviewCardFixLabel, reviewAttention, null);

    /// <summary>The attention card's caption beneath the figure.</summary>
    public string ReviewFixDescription => reviewAttention > 0
        ? localiser.Plural(BulkCreateStringKeys.ReviewCardFixLeftOut, reviewAttention, null)
        : localiser.Text(BulkCreateStringKeys.ReviewCardFixNone);

    /// <summary>Red only where there is something left out, the colour already used here for a problem.</summary>
    public StatTone ReviewFixTone => reviewAttention > 0 ? StatTone.Danger : StatTone.Neutral;

    /// <summary>Names what needed attention, so the card is not a bare number with no referent.</summary>
    public string ReviewFixName => reviewAttention > 0
        ? Counted(BulkCreateStringKeys.ReviewAttention, reviewAttention)
        : localiser.Text(BulkCreateStringKeys.ReviewCardFixNoneName);

    /// <summary>Whether there is any detail to put under the two cards.</summary>
    public bool ShowsReviewDetails => ReviewLines.Count > 0;

    /// <summary>Whether the review leaves any rows or families behind.</summary>
    public bool HasLeftOut => ReviewLeftOut.Count > 0 || ReviewFamilyWaits.Count > 0;

    /// <summary>Moves the sheet to the cell a left-out line fell on and puts the cursor there.</summary>
    public void GoToLeftOut(BulkCreateLeftOut row)
    {
        ArgumentNullException.ThrowIfNull(row);

        SetStep(BulkCreateStep.Sheet);
        Grid.GoTo(row.RowKey, row.ColumnId);
    }

    // {D} How far the products have been written on the working step's bar.
    //     Zero until the first one lands.

    /// <summary>How far the products have been written, as a fraction of the whole.</summary>
    public double CreatedFraction => createdTotal > 0
        ? Math.Min(1, (double)createdDone / createdTotal)
        : 0;

    /// <summary>The products written so far, worded for the working step's line.</summary>
    public string CreatedText => localiser.Text(BulkCreateStringKeys.CreatingProgress, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["done"] = formatter.Count(createdDone),
        ["total"] = formatter.Count(createdTotal),
    });

    /// <summary>Whether the work in hand can still be cancelled.</summary>
    public bool CanStop => isCreating && creation is { IsCancellationRequested: false };

    /// <summary>Stops the work in hand, if it can still be stopped.</summary>
    public void Stop()
    {
        creation?.Cancel();
        Notify(nameof(CanStop));
    }

    /// <summary>Posts the products the sheet asks for.</summary>
    public async Task CreateAsync(CancellationToken cancellationToken = default)
    {
        if (!CanCreate)
        {
            return;
        }

        // runBusy covers the whole create, including the payment question and any shortfall rerun,
        // so neither create nor retry can start a second bill meanwhile.
        runBusy = true;
        Notify(nameof(CanCreate));
        NotifyRetry();
        try
        {
            await CreateOnceAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            runBusy = false;
            Notify(nameof(CanCreate));
            NotifyRetry();
        }
    }

    private async Task CreateOnceAsync(CancellationToken cancellationToken)
    {
        BulkCreateCheckRequest parts = Grid.BuildCheckRequest();
        BulkCreatePurchaseTerms? terms = null;
        if (Purchase.IsNeeded)
        {
            // Built once, up front, because the key is the whole thing; the retry path keeps the
            // same terms so a second go at the books cannot be a second bill.
            Guid runKey = services.NewRunKey?.Invoke() ?? Guid.NewGuid();
            terms = await PreparePurchaseAsync(runKey, retry: false).ConfigureAwait(true);
            if (terms is null)
            {
                return;
            }
        }

        // The rows the refusals point back at: the plan says which it cut, and
        // the sheet that ran it is the one with the stop rule in it.
        runTerms = terms;
        runEntries = parts.Entries.ToDictionary(each => each.RowKey);
        var request = new BulkCreateRequest(parts.Entries, parts.ColumnIds, Guid.NewGuid(), new Progress<ProductImportProgress>(OnProgress)) { Purchase = terms };
        creation = new CancellationTokenSource();
        isCreating = true;
        createdDone = 0;
        // The bar's total starts from the review's product count until the first creation report
        // replaces it.
        createdTotal = reviewProducts;
        SetStep(BulkCreateStep.Creating);
        Notify(nameof(CanStop));
        BulkCreateRunCall? call = null;
        var unknown = false;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(creation.Token, lifetime.Token, cancellationToken);
            call = await Task.Run(() => services.Create(request, linked.Token), linked.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The answer may already have been given, so this reads it rather than reporting a failure.
            unknown = true;
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            unknown = true;
            services.Notifier.Danger(localiser.Text(BulkCreateStringKeys.CreateFailed));
        }
        finally
        {
            isCreating = false;
            creation?.Dispose();
            creation = null;
            Notify(nameof(CanStop));
        }

        // A null call and an unknown answer take the same path: nothing is painted as done unless
        // an outcome came back.
        if (call is null || unknown)
        {
            await ReadAfterUnknownAsync().ConfigureAwait(true);
            return;
        }

        await HandleRunAsync(call).ConfigureAwait(true);
    }

    // Only the creation stage's own reports are shown: validation and the stock
    // check happen before any of them, and the stage number belongs to the caller.
    private void OnProgress(ProductImportProgress progress)
    {
        // Only creation-phase reports with a positive total move the bar; others would reset it.
        if (progress.Phase == ProductImportPhase.WritingProducts && progress.Total > 0)
        {
            createdDone = progress.Done;
            createdTotal = progress.Total;
            Notify(nameof(CreatedFraction));
            Notify(nameof(CreatedText));
        }
    }

    // Anything having happened after this point is unknown, not known not to have, and this screen
    // is what says it, because the answer is read from the server rather than assumed.
    private async Task ReadAfterUnknownAsync()
    {
        SetStep(BulkCreateStep.Sheet);
        try
        {
            // The sheet is kept whatever happened, and checked again against what the shop now holds.
            await Grid.PrimeShopAsync(lifetime.Token).ConfigureAwait(true);
            await Grid.CheckNowAsync(lifetime.Token).ConfigureAwait(true);
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.UnknownAnswer));
            if (runTerms is not null)
            {
                services.Notifier.Warning(localiser.Text(BulkCreateBoughtStringKeys.RunUnknown));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.UnknownAnswer));
        }
    }

    private async Task HandleRunAsync(BulkCreateRunCall call)
    {
        // A guard refusal, or a call with no outcome, puts up the page notice and goes back to the
        // sheet.
        if (call.Verdict != GuardVerdict.Executed || call.Outcome is not { } outcome)
        {
            SetNotice(GuardText(call.Verdict));
            SetStep(BulkCreateStep.Sheet);
            return;
        }

        switch (outcome.Verdict)
        {
            case BulkCreateVerdict.NotMainComputer:
                SetNotice(localiser.Text(BulkCreateStringKeys.NotMain));
                SetStep(BulkCreateStep.Sheet);
                return;
            case BulkCreateVerdict.AlreadyRunning:
                // Nothing about this sheet was wrong, so it goes back unchanged rather than
                // being explained against a cell.
                services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.AlreadyRunning));
                SetStep(BulkCreateStep.Sheet);
                return;
            case BulkCreateVerdict.OpeningStockNeedsApproval:
                services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.StockNeedsApproval));
                SetStep(BulkCreateStep.Sheet);
                return;
            case BulkCreateVerdict.Refused:
                services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.RefusedPlan));
                SetStep(BulkCreateStep.Sheet);
                return;
            case BulkCreateVerdict.PurchaseRefused:
                // A shortfall is put to the cashier first; anything else is refused on the purchase card.
                if (outcome.Purchase is { Verdict: BulkCreatePurchaseVerdict.AccountHoldsLess } purchase && await GuideAfterShortfallAsync(purchase, lifetime.Token).ConfigureAwait(true))
                {
                    return;
                }

                HandlePurchaseRefused(outcome);
                return;
        }

        // Outcomes are applied to the sheet before the nothing-created check, so even that case
        // marks the rows.
        Grid.ApplyOutcome(outcome);
        if (outcome.Verdict == BulkCreateVerdict.NothingToCreate)
        {
            // A sheet with nothing to it, or one the shop read a second ago with nothing left to
            // make. The sheet is asked about again rather than cleared, in case that was a mistake.
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.NothingWasMade));
            SetStep(BulkCreateStep.Sheet);
            return;
        }

        SettlePurchase(outcome);
        BuildResult(outcome);
        SetStep(BulkCreateStep.Result);
        try
        {
            // The shop's columns are read again so the sheet behind the result matches what now exists.
            await Grid.PrimeShopAsync(lifetime.Token).ConfigureAwait(true);
            // The option vocabulary is read again only when the run made new values.
            if (outcome.NewValuesMade.Count > 0)
            {
                await RefreshOptionVocabularyAsync().ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.ReadFailed));
        }
    }

    // {R} What was made stays reachable after the sheet is put back: it may
    //     only be opened by a screen that exists and may be shown.

    /// <summary>That it stopped, or that it ran to the end.</summary>
    public string ResultHeading => resultHeading;

    /// <summary>Whether the result page keeps any rows on the sheet.</summary>
    public bool HasKept => ResultKept.Count > 0;

    /// <summary>Whether there is anything made to show.</summary>
    public bool CanShowProducts => resultRecord.HasValue && resultMade > 0;

    /// <summary>Whether that can be done, which follows what the company is allowed.</summary>
    public bool CanEditInBulk => CanShowProducts && services.RecordActions.EditInBulk is not null;

    /// <summary>Whether that can be done, which follows what the company is allowed.</summary>
    public bool CanPrintLabels => CanShowProducts && services.RecordActions.PrintLabels is not null;

    private void BuildResult(BulkCreateOutcome outcome)
    {
        HashSet<int> optionKeys = runEntries.Values.Where(each => each.Family is { IsHead: false }).Select(each => each.RowKey).ToHashSet();
        HashSet<int> headKeys = runEntries.Values.Where(each => each.Family is { IsHead: true }).Select(each => each.RowKey).ToHashSet();
        // In a run that made options or families, option rows are taken out of the per-row
        // warnings; their families are reported on separate lines instead.
        bool optionRun = outcome.OptionsMade > 0 || outcome.FamiliesMade > 0;
        IEnumerable<BulkCreateRowOutcome> rows = optionRun
            ? outcome.Rows.Where(row => !optionKeys.Contains(row.RowKey))
            : outcome.Rows;
        // Made products are counted over all rows, options included, and Missing counts as made,
        // so the made figure is created plus missing.
        int products = outcome.Rows.Count(row => row.Result == BulkCreateRowResult.Made);
        int missing = outcome.Rows.Count(row => row.Result == BulkCreateRowResult.MadeWithSomethingMissing);
        // Head rows are kept out of the left-out, failed and not-reached counts; a head that was
        // cut is counted once, as a family in familyCut.
        int leftOut = rows.Count(row => row.Result == BulkCreateRowResult.LeftOut && !headKeys.Contains(row.RowKey));
        int duplicates = rows.Count(row => row.Result == BulkCreateRowResult.Duplicate);
        int failed = rows.Count(row => row.Result == BulkCreateRowResult.Failed && !headKeys.Contains(row.RowKey));
        int notReached = rows.Count(row => row.Result == BulkCreateRowResult.NotReached && !headKeys.Contains(row.RowKey));
        int familyCut = optionRun
            ? outcome.Rows.Count(row => headKeys.Contains(row.RowKey) && row.Result is BulkCreateRowResult.LeftOut or BulkCreateRowResult.Failed or BulkCreateRowResult.NotReached)
            : 0;
        resultMade = products + missing;
        resultRecord = outcome.Record?.Uid;
        resultHeading = localiser.Text(outcome.Verdict == BulkCreateVerdict.Stopped
            ? BulkCreateStringKeys.ResultStopped
            : BulkCreateStringKeys.ResultDone);
        // The products line names cells apart from options; with 10 made of which 7 are options it
        // reads 3 products with 7 options.
        int cells = Math.Max(0, resultMade - outcome.OptionsMade);
        var lines = new List<BulkCreateLine>
        {
            new(outcome.OptionsMade > 0
                ? localiser.Plural(BulkCreateOptionsStringKeys.ResultMadeWithOptions, cells, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["products"] = formatter.Count(cells),
                    ["options"] = formatter.Count(outcome.OptionsMade),
                })
                : Counted(BulkCreateStringKeys.ResultMade, resultMade), IsWarning: false),
        };
        if (outcome.OptionsMade > 0)
        {
            AddMadeFamilyLines(lines, outcome, optionKeys);
        }
        AddWarning(lines, BulkCreateStringKeys.ResultMissing, missing);
        AddWarning(lines, BulkCreateStringKeys.ResultLeftOut, leftOut);
        AddWarning(lines, BulkCreateStringKeys.ResultDuplicate, duplicates);
        AddWarning(lines, BulkCreateStringKeys.ResultFailed, failed);
        AddWarning(lines, BulkCreateStringKeys.ResultNotReached, notReached);
        AddWarning(lines, BulkCreateOptionsStringKeys.ResultFamilyLeftOut, familyCut);
        if (outcome.BarcodesIssued > 0)
        {
            lines.Add(new(localiser.Text(BulkCreateOptionsStringKeys.ResultBarcodes, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(outcome.BarcodesIssued),
            }), IsWarning: false));
        }
        if (outcome.NewCategories > 0)
        {
            lines.Add(new(Counted(BulkCreateStringKeys.ResultNewCategories, outcome.NewCategories), IsWarning: false));
        }
        if (outcome.NewBrands > 0)
        {
            lines.Add(new(Counted(BulkCreateStringKeys.ResultNewBrands, outcome.NewBrands), IsWarning: false));
        }
        lines.AddRange(NewValueLines(outcome.NewValuesMade, review: false));
        if (outcome.PackLevelsMade > 0)
        {
            lines.Add(new(Counted(BulkCreateStringKeys.ResultPacks, outcome.PackLevelsMade), IsWarning: false));
        }
        if (outcome.OpeningStockRows > 0)
        {
            lines.Add(new(Counted(BulkCreateStringKeys.ResultStock, outcome.OpeningStockRows), IsWarning: false));
        }

        // The head and tail are kept apart so that the purchase lines can be put between them
        // again after a retry without rebuilding the counts.
        resultHead = [.. lines];

        var tail = new List<BulkCreateLine>();
        ImportRecordSummary? record = outcome.Record;
        if (record is not null)
        {
            tail.Add(new(localiser.Text(BulkCreateStringKeys.ResultRecord, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = record.Number,
            }), IsWarning: false));
        }
        // Whatever did not go in stays on the sheet to be fixed and sent again.
        if (leftOut + duplicates + failed + notReached + familyCut > 0)
        {
            tail.Add(new(localiser.Text(BulkCreateStringKeys.ResultStays), IsWarning: false));
        }

        resultTail = tail;
        ComposeResultLines();

        ResultKept.ReplaceAll(Grid.LeftOutRows(ListCap));
        Notify(nameof(ResultHeading));
        Notify(nameof(HasKept));
        Notify(nameof(CanShowProducts));
        Notify(nameof(CanEditInBulk));
        Notify(nameof(CanPrintLabels));
    }

    // How many were made under each top-level product, with the product's own words rather than its number.
    private void AddMadeFamilyLines(List<BulkCreateLine> lines, BulkCreateOutcome outcome, HashSet<int> optionKeys)
    {
        Dictionary<int, int> byFamily = [];
        foreach (BulkCreateRowOutcome row in outcome.Rows.Where(each => optionKeys.Contains(each.RowKey) && each.Result is BulkCreateRowResult.Made or BulkCreateRowResult.MadeWithSomethingMissing))
        {
            if (runEntries.TryGetValue(row.RowKey, out BulkCreateEntry? entry) && entry.Family is { } family)
            {
                byFamily[family.FamilyKey] = byFamily.GetValueOrDefault(family.FamilyKey) + 1;
            }
        }

        // Only the first FamilyLinesShown families are listed, in the order they were first met;
        // any more are not named.
        foreach ((int familyKey, int count) in byFamily.Take(FamilyLinesShown))
        {
            // A family key is its head's row key, so the head's name cell gives the family's
            // words.
            string name = runEntries.TryGetValue(familyKey, out BulkCreateEntry? head) ? head.Cell("name") : string.Empty;
            lines.Add(new(localiser.Plural(BulkCreateOptionsStringKeys.ResultFamilyLine, count, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = name,
                ["count"] = formatter.Count(count),
            }), IsWarning: false));
        }
    }

    /// <summary>Opens what was just made.</summary>
    public bool ShowProducts() => resultRecord is { } uid && services.RecordActions.ShowProducts(uid);

    /// <summary>Edits what was just made in bulk, where the records may open that screen and there is a record.</summary>
    public bool EditInBulk() => resultRecord is { } uid && services.RecordActions.EditInBulk?.Invoke(uid) == true;

    /// <summary>Sends labels for what was just made, where the records may print them and there is a record.</summary>
    public async Task PrintLabelsAsync(CancellationToken cancellationToken = default)
    {
        if (resultRecord is not { } uid || services.RecordActions.PrintLabels is not { } print)
        {
            return;
        }

        try
        {
            await print(uid, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.ReadFailed));
        }
    }

    /// <summary>Goes back to the sheet to add more.</summary>
    public void AddMore() => SetStep(BulkCreateStep.Sheet);

    private string GuardText(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.PermissionDenied => localiser.Text(BulkCreateStringKeys.NotAllowed),
        GuardVerdict.NotCoordinator => localiser.Text(BulkCreateStringKeys.NotMain),
        GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => localiser.Text(BulkCreateStringKeys.Refused),
    };

    // One line per attribute that gains new values; the review also counts the options using them.
    private IEnumerable<BulkCreateLine> NewValueLines(IReadOnlyList<BulkCreateNewValue> values, bool review)
    {
        foreach (IGrouping<string, BulkCreateNewValue> attribute in values.GroupBy(each => each.Attribute))
        {
            string made = string.Join(", ", attribute.Select(each => each.Value));
            var detail = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["attribute"] = attribute.Key,
                ["values"] = made,
            };
            string text = review
                ? localiser.Text(BulkCreateOptionsStringKeys.ReviewNewValues, detail) + LabelCount + Counted(BulkCreateOptionsStringKeys.ReviewNewValuesOptions, attribute.Sum(each => each.Options))
                : localiser.Text(BulkCreateOptionsStringKeys.ResultNewValues, detail);
            yield return new(text, IsWarning: false);
        }
    }

    // {D} A line names the columns that agree about an option's value rather than
    //     printing every title once per product: "Green · Small £5" covers that many
    //     rows apiece, and a value no column holds the same way becomes its own line.
    private string GroupLabel(List<BulkCreateOptionPrice> members)
    {
        // Every member of a price group is taken to have the same number of axes as the first, and
        // the group to be non-empty; GroupBy never yields an empty group.
        int axes = members[0].Coordinates.Count;
        var axesToShow = new List<List<string>>();
        for (int axis = 0; axis < axes; axis++)
        {
            int at = axis;
            // Values that differ only in case count as one, so "red" and "Red" do not make the set
            // look incomplete.
            axesToShow.Add([.. members.Select(each => each.Coordinates[at].Value).Distinct(StringComparer.OrdinalIgnoreCase)]);
        }

        // A long, so multiplying the distinct values of several axes cannot overflow before it is
        // compared with the member count.
        long combinations = 1;
        foreach (var values in axesToShow)
        {
            combinations *= values.Count;
        }

        // A complete cross product runs along one line per axis and reads as a range of values
        // rather than as the few combinations that happen to be in the list.
        if (axes > 0 && combinations == members.Count)
        {
            return axes == 1
                ? string.Join(", ", axesToShow[0])
                : localiser.Text(BulkCreateOptionsStringKeys.ReviewGroupIn, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["first"] = string.Join(", ", axesToShow[0]),
                    ["second"] = string.Join(ValueJoin, axesToShow.Skip(1).Select(values => string.Join(", ", values))),
                });
        }

        string sample = string.Join(", ", members.Take(GroupNamesShown).Select(each => string.Join(ValueJoin, each.Coordinates.Select(coordinate => coordinate.Value))));
        // With up to five members all are named; with eight, five are named and "and 3 more" is
        // added.
        return members.Count <= GroupNamesShown
            ? sample
            : sample + " " + Counted(BulkCreateOptionsStringKeys.ReviewAndMore, members.Count - GroupNamesShown);
    }

    // A new category is counted by the products that would use it, not the rows that name it: the
    // options of a ready family whose head names the category are taken off, and the count never
    // goes to zero or below.
    private static int ProductsUsing(BulkCreateNewName category, BulkCreateCheck check, Dictionary<int, BulkCreateEntry> entries)
    {
        int from = category.Rows;
        foreach (BulkCreateFamilyVerdict family in check.Families.Where(each => each.Class == BulkCreateRowClass.Ready))
        {
            if (entries.TryGetValue(family.HeadRowKey, out BulkCreateEntry? head)
                && string.Equals(head.Cell("category").Trim(), category.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                from -= family.Options;
            }
        }

        // Where taking the family options off would leave zero or less, the raw row count is shown
        // instead; a category named by 9 rows whose ready families hold 5 options reads 4.
        return from > 0 ? from : category.Rows;
    }

    // The column a Go to link lands on for a row: its first error in the check, or the name.
    private static string ColumnOf(BulkCreateCheck check, int rowKey)
        => check.Rows.FirstOrDefault(each => each.RowKey == rowKey)?.Cells
            .FirstOrDefault(cell => cell.Severity == BulkCreateCellSeverity.Error)?.ColumnId ?? "name";

    // {R} Each family with the remaining rows going to be one option under that product.
    private void BuildFamilyReview(BulkCreateCheck check, Dictionary<int, BulkCreateEntry> entries)
    {
        var families = new List<BulkCreateReviewFamily>();
        var waits = new List<BulkCreateFamilyWait>();
        foreach (BulkCreateFamilyVerdict verdict in check.Families)
        {
            string name = entries.TryGetValue(verdict.HeadRowKey, out BulkCreateEntry? head) ? head.Cell("name") : string.Empty;
            if (verdict.Class == BulkCreateRowClass.Ready)
            {
                families.Add(new BulkCreateReviewFamily(
                    name,
                    Counted(BulkCreateOptionsStringKeys.ChipCount, verdict.Options),
                    string.Join(AxisJoin, verdict.Axes),
                    PriceText(verdict.LowestPrice, verdict.HighestPrice),
                    formatter.Number(verdict.OpeningStock, 3),
                    Amount(verdict.OpeningValue),
                    GroupsOf(verdict)));
                continue;
            }

            if (verdict.Class == BulkCreateRowClass.Duplicate)
            {
                // An option's own hold is listed under its product, not again here.
                continue;
            }

            // The Go to link points at the first problem row, or at the head where the family
            // reports none.
            int row = verdict.ProblemRowKeys.Count > 0 ? verdict.ProblemRowKeys[0] : verdict.HeadRowKey;
            int heldBack = Grid.CountHeldBackOptions(verdict.HeadRowKey);
            waits.Add(new BulkCreateFamilyWait(
                localiser.Text(BulkCreateOptionsStringKeys.ReviewFamilyWaits, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = name,
                    ["count"] = formatter.Count(Math.Max(1, verdict.ProblemRowKeys.Count)),
                }),
                verdict.HeadRowKey,
                row,
                ColumnOf(check, row),
                localiser.Text(BulkCreateStringKeys.PageGoTo),
                heldBack,
                Counted(BulkCreateOptionsStringKeys.ReviewLeaveOut, heldBack)));
        }

        ReviewFamilies.ReplaceAll(families);
        ReviewFamilyWaits.ReplaceAll(waits);
        Notify(nameof(HasReviewFamilies));
        Notify(nameof(HasFamilyWaits));
        Notify(nameof(ReviewPromiseText));
    }

    private List<BulkCreateReviewGroup> GroupsOf(BulkCreateFamilyVerdict family)
    {
        var groups = new List<BulkCreateReviewGroup>();
        var title = localiser.Text(BulkCreateOptionsStringKeys.ReviewTheirOwnRows);
        // A null price forms its own group and is shown with no amount.
        foreach (IGrouping<decimal?, BulkCreateOptionPrice> price in family.Prices.GroupBy(each => each.Price))
        {
            List<BulkCreateOptionPrice> members = [.. price];
            groups.Add(new BulkCreateReviewGroup(
                GroupLabel(members) + LabelCount + formatter.Count(members.Count),
                title,
                price.Key is { } value ? Amount(value) : string.Empty,
                formatter.Number(members.Sum(each => each.Stock), 3),
                Amount(members.Sum(each => each.Value))));
        }

        return groups;
    }

    private string Amount(decimal value) => formatter.Amount(Money.FromDecimal(decimal.Round(value, 4, MidpointRounding.AwayFromZero), Grid.Currency));

    private string PriceText(decimal? low, decimal? high)
    {
        if (low is not { } minimum || high is not { } maximum)
        {
            return string.Empty;
        }

        return minimum == maximum
            ? Amount(minimum)
            : localiser.Text(BulkCreateOptionsStringKeys.ReviewPriceRange, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["low"] = Amount(minimum),
                ["high"] = Amount(maximum),
            });
    }

    /// <summary>Whether any family is being created, so the card can stand on its own.</summary>
    public bool HasReviewFamilies => ReviewFamilies.Count > 0;

    /// <summary>Whether a family's book refused one of its options.</summary>
    public bool HasFamilyWaits => ReviewFamilyWaits.Count > 0;

    /// <summary>The page's second line, which depends on whether options are in the review at all.</summary>
    public string ReviewPromiseText => HasReviewFamilies || HasFamilyWaits
        ? localiser.Text(BulkCreateOptionsStringKeys.ReviewSentenceFamilies)
        : localiser.Text(BulkCreateStringKeys.ReviewPromise);

    /// <summary>Moves the sheet to the cell a family's problem was reported on.</summary>
    public void GoToFamily(BulkCreateFamilyWait wait)
    {
        ArgumentNullException.ThrowIfNull(wait);
        SetStep(BulkCreateStep.Sheet);
        Grid.GoTo(wait.GoToRowKey, wait.GoToColumnId);
    }

    /// <summary>Leaves just that family's blocked options out while the rest of the sheet is being created.</summary>
    public void LeaveOutOfFamily(BulkCreateFamilyWait wait)
    {
        ArgumentNullException.ThrowIfNull(wait);
        Grid.LeaveOutHeldBack(wait.HeadRowKey);
        SetStep(BulkCreateStep.Sheet);
    }

    // The purchase card is shaped from the trial: needed only where bought rows are clean.
    private void ShapePurchaseCard(BulkCreateCheck check)
    {
        if (check.Refusal == ImportRefusal.None && check.BoughtRows > 0)
        {
            // The card is needed only when the trial had no refusal and something is bought;
            // otherwise it is taken down.
            Purchase.Need(check.BoughtRows, Money.FromDecimal(decimal.Round(check.BoughtTotal, 4, MidpointRounding.AwayFromZero), Grid.Currency));
            // The card's lists are refreshed on the shown-lifetime, so leaving the page ends that
            // read.
            KeptPageRefresh.RunAsync(() => Purchase.RefreshAsync(shownLifetime.Token));
        }
        else
        {
            Purchase.NotNeeded();
        }

        Notify(nameof(ShowsPurchaseCard));
    }

    private void AddBoughtReviewLine(List<BulkCreateLine> lines, BulkCreateCheck check)
    {
        if (check.BoughtRows <= 0)
        {
            return;
        }

        string amount = formatter.Amount(Money.FromDecimal(decimal.Round(check.BoughtTotal, 4, MidpointRounding.AwayFromZero), Grid.Currency));
        lines.Add(new(localiser.Plural(BulkCreateBoughtStringKeys.ReviewLine, check.BoughtRows, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(check.BoughtRows),
            ["value"] = amount,
        }), IsWarning: false));
    }

    // The terms the bill is sent on. A choice the cashier already made after a shortfall is applied
    // once; a payment is confirmed, and the terms are built again to be sure nothing changed meanwhile.
    private async Task<BulkCreatePurchaseTerms?> PreparePurchaseAsync(Guid runKey, bool retry)
    {
        if (!Purchase.TryBuild(runKey, out BulkCreatePurchaseTerms? terms, out BulkCreatePaymentFigures? figures) || terms is null || figures is null)
        {
            PurchaseAttentionRequested?.Invoke(this, EventArgs.Empty);
            return null;
        }

        runSupplierName = figures.SupplierName;
        runAccountName = Purchase.SelectedAccountName;
        runFromTill = terms.PaidFromCashDrawer;
        runAccountUid = terms.AccountUid;
        // The shortfall choice is read and cleared in one step, so it applies to exactly one
        // attempt and a later create starts with no choice.
        PurchaseChoice choice = purchaseChoice;
        purchaseChoice = PurchaseChoice.None;
        if (choice == PurchaseChoice.PayLater)
        {
            // Pay later sends the same bill with nothing paid and no account or method, so no
            // money leaves any balance on this attempt.
            return terms with { AmountPaid = Money.Zero(Grid.Currency), AccountUid = null, PaymentMethodName = string.Empty, PaidFromCashDrawer = false };
        }

        if (choice == PurchaseChoice.PayAnyway)
        {
            return terms with { AllowOverdraft = true };
        }

        // Nothing paid means no money leaves, so there is nothing to confirm.
        if (terms.AmountPaid.ScaledUnits <= 0)
        {
            return terms;
        }

        // The owed line is total less paid, so 100 with 60 paid leaves 40 to owe the supplier.
        Money owed = figures.Total - figures.Paid;
        var detail = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amount"] = formatter.Amount(figures.Paid),
            ["supplier"] = figures.SupplierName,
            ["method"] = figures.Method,
            ["total"] = formatter.Amount(figures.Total),
            ["owed"] = formatter.Amount(owed),
        };
        bool confirmed = await AskAsync(
            localiser.Text(BulkCreateBoughtStringKeys.PayTitle),
            localiser.Text(owed.ScaledUnits > 0 ? BulkCreateBoughtStringKeys.PayNoteOwing : BulkCreateBoughtStringKeys.PayNote, detail),
            localiser.Text(retry ? BulkCreateBoughtStringKeys.PayConfirmRetry : BulkCreateBoughtStringKeys.PayConfirm),
            localiser.Text(BulkCreateBoughtStringKeys.PayBack),
            destructive: false).ConfigureAwait(true);
        if (!confirmed)
        {
            return null;
        }

        // The terms are built a second time after the question and compared with the figures the
        // cashier confirmed; any change in between drops the run rather than sending a bill the
        // cashier did not see.
        if (!Purchase.TryBuild(runKey, out BulkCreatePurchaseTerms? confirmedTerms, out BulkCreatePaymentFigures? again) || confirmedTerms is null || again != figures)
        {
            services.Notifier.Warning(localiser.Text(BulkCreateBoughtStringKeys.PayChanged));
            return null;
        }

        return confirmedTerms;
    }

    // A shortfall is put to the cashier; their answer decides whether the run is asked again,
    // another account is chosen, or the purchase is refused on its card.
    private async Task<bool> GuideAfterShortfallAsync(BulkCreatePurchaseOutcome shortfall, CancellationToken cancellationToken)
    {
        if (services.FundsGuidance is not { } guidance || shortfall.NeededNow is not { } needed)
        {
            return false;
        }

        SetStep(BulkCreateStep.Review);
        // The balance is handed to the guidance only to those allowed to see it; otherwise it goes
        // as null.
        Money? available = services.MayViewBalances?.Invoke() == true ? shortfall.Available : null;
        FundsAnswer answer = await guidance.AskAsync(new FundsShortfall(runAccountName, available, needed, runSupplierName, runAccountUid, shortfall.FromTill, FundsOffer.OtherAccount | FundsOffer.PayLater | FundsOffer.PayAnyway), cancellationToken).ConfigureAwait(true);
        switch (answer)
        {
            case FundsAnswer.PayLater:
                purchaseChoice = PurchaseChoice.PayLater;
                break;
            case FundsAnswer.PayAnyway:
                purchaseChoice = PurchaseChoice.PayAnyway;
                break;
            // Putting money in changes no terms; the run is simply asked again with the balances
            // as they now stand.
            case FundsAnswer.PutMoney:
                break;
            case FundsAnswer.OtherAccount:
                Purchase.Refuse(localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount));
                Notify(nameof(ShowsPurchaseCard));
                PurchaseAttentionRequested?.Invoke(this, EventArgs.Empty);
                return true;
            default:
                Purchase.Refuse(PurchaseReason(shortfall));
                Notify(nameof(ShowsPurchaseCard));
                return true;
        }

        // After pay later, pay anyway or putting money in, the same sheet is created again from
        // the start; purchaseChoice carries the answer into PreparePurchaseAsync, while
        // CreateOnceAsync makes a new run key.
        await CreateOnceAsync(cancellationToken).ConfigureAwait(true);
        return true;
    }

    private void HandlePurchaseRefused(BulkCreateOutcome outcome)
    {
        SetStep(BulkCreateStep.Review);
        string reason = outcome.Purchase is { } purchase
            ? PurchaseReason(purchase)
            : localiser.Text(BulkCreateBoughtStringKeys.VOther);
        Purchase.Refuse(reason);
        Notify(nameof(ShowsPurchaseCard));
    }

    // A bill still owed a retry is kept with the terms it was sent on; anything else settles the card.
    private void SettlePurchase(BulkCreateOutcome outcome)
    {
        BulkCreatePurchaseOutcome? purchase = outcome.Purchase;
        resultPurchase = purchase;
        if (purchase is null)
        {
            return;
        }

        LogPurchaseFailure(purchase);
        // A retry is kept only when the run had terms; without them there is nothing the same key
        // could be sent again with.
        if (purchase.OwesRetry && runTerms is { } terms)
        {
            pendingPurchase = purchase;
            pendingTerms = terms;
            Purchase.BeginRetry(purchase.Lines, terms);
        }
        else
        {
            pendingPurchase = null;
            pendingTerms = null;
            Purchase.Settle();
            Purchase.NotNeeded();
        }

        NotifyRetry();
    }

    /// <summary>The purchase's lines on the result.</summary>
    private List<BulkCreateLine> PurchaseResultLines()
    {
        var lines = new List<BulkCreateLine>();
        if (resultPurchase is not { } purchase)
        {
            return lines;
        }

        // An empty bill on a run that made nothing has nothing to say.
        if (purchase.Verdict == BulkCreatePurchaseVerdict.NoLines && purchase.Unbilled.Count == 0 && purchase.Lines.Count == 0 && resultMade == 0)
        {
            return lines;
        }

        if (purchase.Recorded)
        {
            lines.Add(new(purchase.Verdict == BulkCreatePurchaseVerdict.AlreadyRecorded
                ? localiser.Text(BulkCreateBoughtStringKeys.ResultAlready, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = purchase.BillNumber,
                })
                : localiser.Plural(BulkCreateBoughtStringKeys.ResultRecorded, purchase.Lines.Count, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = purchase.BillNumber,
                    ["total"] = formatter.Amount(purchase.Total ?? Money.Zero(Grid.Currency)),
                    ["count"] = formatter.Count(purchase.Lines.Count),
                }), IsWarning: false));
            if (purchase.Outstanding is { } owed && owed.ScaledUnits > 0)
            {
                lines.Add(new(localiser.Text(BulkCreateBoughtStringKeys.ResultOwed, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["owed"] = formatter.Amount(owed),
                    ["supplier"] = runSupplierName,
                }), IsWarning: false));
            }

            if (purchase.PaymentDeferred)
            {
                lines.Add(new(DeferredText(purchase), IsWarning: true));
            }
        }
        else
        {
            // A reused key is reported as a bill that cannot be retried, not as one that was
            // simply not recorded.
            lines.Add(new(localiser.Text(purchase.Verdict == BulkCreatePurchaseVerdict.KeyUsedByAnotherPurchase
                ? BulkCreateBoughtStringKeys.ResultCannotRetry
                : BulkCreateBoughtStringKeys.ResultNotRecorded,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["reason"] = PurchaseReason(purchase) }), IsWarning: true));
        }

        if (purchase.Unbilled.Count > 0)
        {
            lines.Add(new(Counted(BulkCreateBoughtStringKeys.ResultUnbilled, purchase.Unbilled.Count), IsWarning: true));
        }

        return lines;
    }

    private string DeferredText(BulkCreatePurchaseOutcome purchase)
    {
        bool shows = services.MayViewBalances?.Invoke() == true;
        // Money paid from the till, or with no account name, is worded as the till.
        string account = runFromTill || runAccountName.Length == 0 ? localiser.Text(FundsGuidanceStringKeys.TillName) : runAccountName;
        var detail = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["account"] = account,
            ["available"] = formatter.Amount(purchase.Available ?? Money.Zero(Grid.Currency)),
            ["supplier"] = runSupplierName,
        };
        // The available figure is shown only to someone allowed to see balances, and only where
        // the outcome carries one.
        return localiser.Text(shows && purchase.Available is not null
            ? FundsGuidanceStringKeys.SavedUnpaid
            : FundsGuidanceStringKeys.SavedUnpaidNoFigure, detail);
    }

    /// <summary>What a refusal means, worded the way the rest of the screen's lines are.</summary>
    private string PurchaseReason(BulkCreatePurchaseOutcome purchase)
    {
        if (purchase.Verdict == BulkCreatePurchaseVerdict.NotRecorded)
        {
            return NotRecordedReason(purchase);
        }

        return purchase.Verdict switch
        {
            BulkCreatePurchaseVerdict.NotPermitted => localiser.Text(purchase.RefusedPermission == Permissions.CashOut.Name
                ? QuickPurchaseStringKeys.VDrawer
                : BulkCreateBoughtStringKeys.VNotPermitted),
            BulkCreatePurchaseVerdict.TermsMissing => localiser.Text(BulkCreateBoughtStringKeys.VTerms),
            BulkCreatePurchaseVerdict.SupplierUnknown => localiser.Text(QuickPurchaseStringKeys.VUnknownSupplier),
            BulkCreatePurchaseVerdict.PaidExceedsTotal => localiser.Text(QuickPurchaseStringKeys.VPaidExceeds),
            BulkCreatePurchaseVerdict.NoLocation => localiser.Text(BulkCreateBoughtStringKeys.VNoLocation),
            BulkCreatePurchaseVerdict.NoLines => localiser.Text(BulkCreateBoughtStringKeys.VNoLines),
            BulkCreatePurchaseVerdict.KeyUsedByAnotherPurchase => localiser.Text(BulkCreateBoughtStringKeys.VKeyUsed),
            BulkCreatePurchaseVerdict.NotMainComputer => localiser.Text(BulkCreateStringKeys.NotMain),
            BulkCreatePurchaseVerdict.Failed => localiser.Text(BulkCreateBoughtStringKeys.VFailed),
            BulkCreatePurchaseVerdict.AccountHoldsLess => purchase.FromTill
                ? localiser.Text(BulkCreateBoughtStringKeys.VExceedsDrawer, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["available"] = formatter.Amount(purchase.Available ?? Money.Zero(Grid.Currency)),
                })
                : localiser.Text(BulkCreateBoughtStringKeys.VInsufficient),
            _ => localiser.Text(BulkCreateBoughtStringKeys.VOther),
        };
    }

    // {D} The bill's own refusals are shown with the same words the manual screen uses.
    private string NotRecordedReason(BulkCreatePurchaseOutcome purchase)
    {
        // A guard that did not allow the bill is explained before the bill's own verdict.
        if (purchase.Guard is { } guardVerdict && guardVerdict != GuardVerdict.Executed)
        {
            return guardVerdict switch
            {
                GuardVerdict.NotCoordinator => localiser.Text(BulkCreateStringKeys.NotMain),
                GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
                _ => localiser.Text(BulkCreateBoughtStringKeys.VOther),
            };
        }

        return purchase.BillVerdict switch
        {
            PurchaseVerdict.UnknownSupplier or PurchaseVerdict.SupplierRequired => localiser.Text(QuickPurchaseStringKeys.VUnknownSupplier),
            PurchaseVerdict.InsufficientFunds => localiser.Text(BulkCreateBoughtStringKeys.VInsufficient),
            PurchaseVerdict.ExceedsDrawer => localiser.Text(BulkCreateBoughtStringKeys.VExceedsDrawer, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["available"] = formatter.Amount(purchase.Available ?? Money.Zero(Grid.Currency)),
            }),
            PurchaseVerdict.PaidExceedsTotal => localiser.Text(QuickPurchaseStringKeys.VPaidExceeds),
            PurchaseVerdict.NoNumberingSeries or PurchaseVerdict.NoReceiptSeries or PurchaseVerdict.NoPaymentSeries => localiser.Text(BulkCreateBoughtStringKeys.VNoSeries),
            PurchaseVerdict.DrawerNotPermitted => localiser.Text(QuickPurchaseStringKeys.VDrawer),
            _ => localiser.Text(BulkCreateBoughtStringKeys.VOther),
        };
    }

    // {D} A failure behind a bill is reported with where the save was attempted.
    private static void LogPurchaseFailure(BulkCreatePurchaseOutcome purchase)
    {
        if (purchase.Failure is { } failure)
        {
            Faults.Report(failure, "BulkCreatePage.Purchase");
        }
    }

    private void ComposeResultLines()
    {
        var lines = new List<BulkCreateLine>(resultHead);
        lines.AddRange(PurchaseResultLines());
        lines.AddRange(resultTail);
        ResultLines.ReplaceAll(lines);
    }

    /// <summary>Opens the retry stage without asking the wholesaler again.</summary>
    public void ShowRetry()
    {
        if (pendingPurchase is not { } purchase || pendingTerms is not { } terms)
        {
            return;
        }

        if (isCreating)
        {
            return;
        }

        Purchase.BeginRetry(purchase.Lines, terms);
        // The retry card lives on the result step.
        SetStep(BulkCreateStep.Result);
        NotifyRetry();
    }

    // {R} The retry re-asks the same bill, with the same key, and a money worry inside it is put to
    //     the cashier in this screen's own question. Once nothing is owed the bill is done and
    //     nothing is asked again.
    /// <summary>Asks again for a bill that was asked for before, with the terms typed then.</summary>
    public async Task RetryPurchaseAsync(CancellationToken cancellationToken = default)
    {
        // All four must hold together: the retry is allowed, a bill and its terms are pending, and
        // the services can retry.
        if (!CanRetry || pendingPurchase is not { } pending || pendingTerms is not { } fixedTerms || services.RetryPurchase is not { } retry)
        {
            return;
        }

        // The same flag as create, so a create cannot begin while a retry's question or call is
        // still open.
        runBusy = true;
        Notify(nameof(CanCreate));
        NotifyRetry();
        try
        {
            BulkCreatePurchaseTerms? terms = await PreparePurchaseAsync(fixedTerms.RunKey, retry: true).ConfigureAwait(true);
            if (terms is null)
            {
                return;
            }

            isRetrying = true;
            NotifyRetry();
            BulkCreatePurchaseOutcome outcome;
            try
            {
                // The retry is bounded by the page's own life as well as the caller's token.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                outcome = await Task.Run(() => retry(terms, pending.Lines, linked.Token), linked.Token).ConfigureAwait(true);

                // Money may have left the balances meanwhile; a shortfall is put to the cashier
                // before asking again.
                while (outcome.Verdict == BulkCreatePurchaseVerdict.AccountHoldsLess && services.FundsGuidance is { } guidance && outcome.NeededNow is { } needed)
                {
                    FundsAnswer answer = await guidance.AskAsync(new FundsShortfall(runAccountName, services.MayViewBalances?.Invoke() == true ? outcome.Available : null, needed, runSupplierName, terms.AccountUid, outcome.FromTill, FundsOffer.OtherAccount | FundsOffer.PayLater | FundsOffer.PayAnyway), linked.Token).ConfigureAwait(true);
                    // The default answer is taken as no answer, and another account can only be
                    // chosen on the purchase card, so both stop the loop and leave the shortfall
                    // outcome to be applied.
                    if (answer == default(FundsAnswer) || answer == FundsAnswer.OtherAccount)
                    {
                        break;
                    }

                    if (answer == FundsAnswer.PayLater)
                    {
                        terms = terms with { AmountPaid = Money.Zero(Grid.Currency), AccountUid = null, PaymentMethodName = string.Empty, PaidFromCashDrawer = false };
                    }
                    else if (answer == FundsAnswer.PayAnyway)
                    {
                        terms = terms with { AllowOverdraft = true };
                    }

                    // The terms are copied into a local before the lambda, so the call sent to the
                    // pool captures this pass's terms rather than a variable the next pass
                    // reassigns.
                    BulkCreatePurchaseTerms again = terms;
                    outcome = await Task.Run(() => retry(again, pending.Lines, linked.Token), linked.Token).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled retry may still have recorded the bill, so the pending purchase is
                // kept and the cashier is told the outcome is unknown.
                services.Notifier.Warning(localiser.Text(BulkCreateBoughtStringKeys.RetryUnknown));
                return;
            }
            catch (Exception defect) when (defect is not OutOfMemoryException)
            {
                Faults.Report(defect, "BulkCreatePage.RetryPurchase");
                services.Notifier.Warning(localiser.Text(BulkCreateBoughtStringKeys.RetryUnknown));
                return;
            }

            ApplyRetryOutcome(outcome, terms);
        }
        finally
        {
            isRetrying = false;
            runBusy = false;
            Notify(nameof(CanCreate));
            NotifyRetry();
        }
    }

    private void ApplyRetryOutcome(BulkCreatePurchaseOutcome outcome, BulkCreatePurchaseTerms terms)
    {
        LogPurchaseFailure(outcome);
        resultPurchase = outcome;
        if (outcome.Recorded && outcome.PaymentDeferred)
        {
            services.Notifier.Warning(DeferredText(outcome));
        }

        // Once the bill is recorded, including one that already existed, nothing is owed and the
        // retry is forgotten.
        if (outcome.Recorded)
        {
            pendingPurchase = null;
            pendingTerms = null;
            Purchase.EndRetry();
            Purchase.Settle();
            services.Notifier.Info(outcome.Verdict != BulkCreatePurchaseVerdict.AlreadyRecorded
                ? localiser.Text(BulkCreateBoughtStringKeys.RetryDone, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = outcome.BillNumber,
                    ["total"] = formatter.Amount(outcome.Total ?? Money.Zero(Grid.Currency)),
                })
                : localiser.Text(BulkCreateBoughtStringKeys.ResultAlready, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = outcome.BillNumber,
                }));
        }
        else if (outcome.OwesRetry)
        {
            // Still owed: kept for another go, with the reason it was not recorded.
            pendingPurchase = outcome;
            pendingTerms = terms;
            services.Notifier.Warning(PurchaseReason(outcome));
        }
        else
        {
            pendingPurchase = null;
            pendingTerms = null;
            Purchase.EndRetry();
            services.Notifier.Warning(PurchaseReason(outcome));
        }

        // The result's lines are composed again with the bill's new state.
        ComposeResultLines();
        NotifyRetry();
    }

    private void NotifyRetry()
    {
        Notify(nameof(HasRetry));
        Notify(nameof(ShowsRetryBanner));
        Notify(nameof(ShowsRetryPanel));
        Notify(nameof(IsRetrying));
        Notify(nameof(CanRetry));
        Notify(nameof(RetryTitleText));
        Notify(nameof(RetryBodyText));
        Notify(nameof(RetryButtonText));
        Notify(nameof(ShowsPurchaseCard));
    }

    // {D} Starting the sheet again forgets the purchase too, so no retry or bill line is left behind.
    private void ForgetPurchase()
    {
        pendingPurchase = null;
        pendingTerms = null;
        // Forgetting clears the run's terms as well, so an unknown answer after a clear does not
        // warn about a bill.
        runTerms = null;
        resultPurchase = null;
        Purchase.EndRetry();
        NotifyRetry();
    }
}
