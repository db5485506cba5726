/*
 * Runs the barcode-label Designs page as one state machine over four modes (list, paper step,
 * format step and editor), with at most one dialog open at a time. LoadAsync reads a snapshot,
 * device facts and preview samples off the UI thread. It then rebuilds the cards, filter chips and
 * visible items, and draws card previews in the background. A load generation counter discards
 * stale results. Every write goes through services wrapped by Counting, so IsOperationRunning
 * tracks saves in flight. Rename, archive, duplicate and make-default save, reload the list and
 * post an inline notice, or post a Danger notice when a verdict refuses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Barcode labels → Designs: the list of designs (size filter chips, card grid with the New
/// tile and empty state), the two-step new-design wizard (Paper → Format), the design editor
/// and the dialogs for adding sizes, categories, renaming, archiving and leaving.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed partial class DesignsPageViewModel : LocalisedViewModel
{
    /// <summary>
    /// Key of the chip that shows every card. ApplyFilter skips the size comparison for it, and
    /// BuildFilters falls back to it when no earlier chip can be kept.
    /// </summary>
    private const string AllSizesKey = "all";
    /// <summary>
    /// Paper code BeginNewDesignAsync preselects when neither an earlier wizard choice nor the
    /// default design's paper gives one.
    /// </summary>
    private const string FallbackPaper = "50x25";

    private readonly DesignsServices services;
    private readonly DesignsWords words;
    private readonly NewDesignTileViewModel newTile;
    /// <summary>
    /// Every card built from the last snapshot, whatever the filter; Items holds only the filtered
    /// subset plus the New tile.
    /// </summary>
    private readonly List<DesignCardViewModel> allCards = [];
    /// <summary>
    /// Empty collections until the first LoadAsync completes, so BuildCards, the name helpers and
    /// the dialogs can read it without null checks.
    /// </summary>
    private DesignsSnapshot snapshot = new(
        [], [], [], new Dictionary<Guid, Guid>(), new Dictionary<Guid, Guid>(), []);
    /// <summary>
    /// Replaced by each completed LoadAsync; the editor, format step, Add a size and card drawings
    /// receive whatever value is current when they start.
    /// </summary>
    private LabelDeviceFacts device = new(203, string.Empty, false);
    private DesignsDialog dialog = DesignsDialog.None;
    private DesignsMode mode = DesignsMode.List;
    /// <summary>
    /// True when the wizard was entered from the editor to change paper or format. It makes
    /// NextAsync change the open editor in place, and makes leaving the wizard return to the
    /// editor.
    /// </summary>
    private bool fromEditor;
    private string notice = string.Empty;
    private InlineNoticeTone noticeTone = InlineNoticeTone.Positive;
    private bool isLoading;
    /// <summary>
    /// Incremented by each LoadAsync; a load or drawing pass whose captured number no longer
    /// matches drops its results.
    /// </summary>
    private int loadGeneration;
    private ChipOption? selectedFilter;
    private DesignCardViewModel? selectedCard;
    /// <summary>
    /// Lets SelectedEntry report the New tile, which is not a card and so cannot be held in
    /// selectedCard.
    /// </summary>
    private bool selectsNewTile;
    /// <summary>
    /// Number of counted server writes in flight, raised and lowered only by Counted.
    /// </summary>
    private int writes;

    public DesignsPageViewModel(DesignsServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Reassigns the parameter, so the step and editor view models built below receive the
        // counted wrappers too, and their saves also count toward IsOperationRunning.
        services = Counting(services);
        this.services = services;
        words = new DesignsWords(services.Localiser, services.Formatter);
        newTile = new NewDesignTileViewModel(words);
        Samples = new PreviewSamples();
        Paper = new PaperStepViewModel(words);
        Formats = new FormatStepViewModel(services, words, Samples);
        Editor = new DesignEditorViewModel(services, words, Samples);

        Items = [];
        Filters = [];

        // Child selection changes only affect Next availability, so the page re-raises its own
        // derived properties.
        Paper.SelectionChanged += (_, _) => Notify(nameof(CanNext));
        Formats.SelectionChanged += (_, _) =>
        {
            Notify(nameof(CanNext));
            Notify(nameof(NextDisabledReason));
        };
        Editor.PropertyChanged += (_, e) =>
        {
            // A null or empty property name means all properties changed, which may include
            // IsDirty, so it is handled the same way.
            if (e.PropertyName is null or "" or nameof(DesignEditorViewModel.IsDirty))
            {
                Notify(nameof(HasUnsavedChanges));
            }
        };
        // The task is discarded; OnEditorSavedAsync switches to the list at once and finishes the
        // reload after its await.
        Editor.Saved += (_, uid) => _ = OnEditorSavedAsync(uid);

        // Resolve has an empty body on this page, so this call changes nothing.
        Resolve();
    }

    public DesignsWords Words => words;
    public PreviewSamples Samples { get; }
    public PaperStepViewModel Paper { get; }
    public FormatStepViewModel Formats { get; }
    public DesignEditorViewModel Editor { get; }

    /// <summary>The list's entries: the filtered cards, then the New tile.</summary>
    public ObservableCollection<object> Items { get; }

    public ObservableCollection<ChipOption> Filters { get; }

    public ChipOption? SelectedFilter
    {
        get => selectedFilter;
        set
        {
            // Null is ignored, so once BuildFilters has picked a chip the page keeps one; the same
            // instance is ignored too, so ApplyFilter runs only on a real change.
            if (value is null || ReferenceEquals(value, selectedFilter))
            {
                return;
            }

            selectedFilter = value;
            Notify(nameof(SelectedFilter));
            ApplyFilter();
        }
    }

    public DesignCardViewModel? SelectedCard
    {
        get => selectedCard;
        set
        {
            if (ReferenceEquals(value, selectedCard))
            {
                return;
            }

            selectedCard = value;
            Notify(nameof(SelectedCard));
            Notify(nameof(SelectedEntry));
        }
    }

    /// <summary>The selected card, or the New tile when that is selected.</summary>
    public object? SelectedEntry
    {
        // A selected card wins over the New tile flag; with neither, nothing is selected.
        get => selectedCard is object ? selectedCard : selectsNewTile ? newTile : null;
        set
        {
            // Set before SelectedCard so the SelectedEntry notification raised there already sees
            // the new flag; choosing the New tile clears the card because the as-cast yields null.
            selectsNewTile = ReferenceEquals(value, newTile);
            SelectedCard = value as DesignCardViewModel;
            Notify(nameof(SelectedEntry));
        }
    }

    public DesignsMode Mode => mode;

    public bool IsList => mode == DesignsMode.List;
    public bool IsPaper => mode == DesignsMode.Paper;
    public bool IsFormat => mode == DesignsMode.Format;
    public bool IsEditor => mode == DesignsMode.Editor;

    /// <summary>Every state but the list hides the tabs.</summary>
    public bool HidesTabs => mode != DesignsMode.List;

    /// <summary>
    /// Only the editor mode can hold unsaved work; in the list or wizard the editor's dirty flag is
    /// ignored.
    /// </summary>
    public bool HasUnsavedChanges => mode == DesignsMode.Editor && Editor.IsDirty;

    public bool IsLoading => isLoading;

    /// <summary>
    /// A running load never counts as empty, so the empty state does not flash before the snapshot
    /// arrives; it checks all cards, not the filtered ones.
    /// </summary>
    public bool IsEmpty => !isLoading && allCards.Count == 0;

    /// <summary>The page's inline message (empty = nothing to show).</summary>
    public string Notice => notice;

    /// <summary>Whether the inline message has something to show.</summary>
    public bool HasNotice => notice.Length > 0;

    public InlineNoticeTone NoticeTone => noticeTone;

    public string NewText => words.Text(BarcodeLabelsDesignsStringKeys.ListNew);
    public string KeyNew => words.KeyNew;

    public string FilterName => words.Text(BarcodeLabelsDesignsStringKeys.ListFilterName);
    public string EmptyText => words.Text(BarcodeLabelsDesignsStringKeys.ListEmpty);
    public string LoadingText => words.Text(BarcodeLabelsDesignsStringKeys.ListLoading);

    public string WizardTitle => words.Text(BarcodeLabelsDesignsStringKeys.WizardTitle);

    public string BackToDesigns => words.Text(BarcodeLabelsDesignsStringKeys.BackToDesigns);

    public string StepPaper => words.Text(BarcodeLabelsDesignsStringKeys.StepPaper);
    public string StepFormat => words.Text(BarcodeLabelsDesignsStringKeys.StepFormat);
    public string StepsName => words.Text(BarcodeLabelsDesignsStringKeys.StepsName);

    public string StepOneNumber => words.Formatter.Count(1);
    public string StepTwoNumber => words.Formatter.Count(2);

    public bool IsStepOne => mode == DesignsMode.Paper;
    /// <summary>
    /// The format mode is both step one done and step two current, and the step indicator reads
    /// each flag separately.
    /// </summary>
    public bool IsStepOneDone => mode == DesignsMode.Format;
    public bool IsStepTwo => mode == DesignsMode.Format;

    public string CancelText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonCancel);
    public string NextText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonNext);
    public string BackText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonBack);
    public string KeyEscape => words.KeyEscape;
    public string KeyNext => words.KeyNext;
    public string KeyBack => words.KeyBack;

    /// <summary>
    /// Only the two wizard steps can move forward; the list and editor report false.
    /// </summary>
    public bool CanNext => mode switch
    {
        DesignsMode.Paper => Paper.HasSelection,
        DesignsMode.Format => Formats.CanNext,
        _ => false,
    };

    /// <summary>What makes Next unavailable on the format step, in the operator's words.</summary>
    public string NextDisabledReason => mode == DesignsMode.Format ? Formats.NextDisabledReason : string.Empty;

    public async Task LoadAsync()
    {
        // Captured generation for this call; any later LoadAsync, including a ReloadAsync after a
        // save, makes this one abandon its results.
        int mine = ++loadGeneration;
        isLoading = true;
        Notify(nameof(IsLoading));
        Notify(nameof(IsEmpty));

        // Copied to a local so the background lambda captures the services record rather than the
        // view model.
        DesignsServices work = services;
        // All three reads run on a worker thread in one task; ConfigureAwait(true) resumes on the
        // captured context, so the collection changes and notifications below happen there.
        var (work_snapshot, work_device, work_samples) = await Task.Run(() => (work.ReadSnapshot(), work.ReadDevice(), work.ReadSamples()))
            .ConfigureAwait(true);

        // A newer load started while this one was reading. Its results win, and isLoading stays
        // true for that load to clear.
        if (mine != loadGeneration)
        {
            return;
        }

        snapshot = work_snapshot;
        device = work_device;
        Samples.Load(work_samples);
        // Samples are loaded before drawing, and cards are built before isLoading drops, so
        // IsEmpty reflects the new list.
        BuildCards();

        isLoading = false;
        Notify(nameof(IsLoading));
        Notify(nameof(IsEmpty));

        // Drawing gets the same generation, so a load started during the drawing pass also stops
        // it from updating cards.
        await DrawCardsAsync(mine).ConfigureAwait(true);
    }

    /// <summary>What the previous stop handed over: landed straight in the matching state.</summary>
    public async Task ApplyIntentAsync(Navigation.BarcodeLabelsIntent? intent)
    {
        if (intent is null)
        {
            return;
        }

        // Intent kinds other than these two have no effect.
        switch (intent.Kind)
        {
            case Navigation.BarcodeLabelsIntentKind.NewDesign:
                await BeginNewDesignAsync().ConfigureAwait(true);
                break;

            case Navigation.BarcodeLabelsIntentKind.EditDesign:
                // An edit intent is honoured only when the design is among the loaded cards and
                // editable; before LoadAsync has filled allCards, nothing happens.
                if (intent.DesignUid is Guid targetUid && allCards.FirstOrDefault(card => card.Uid == targetUid && card.CanEdit) is DesignCardViewModel target)
                {
                    await EditAsync(target).ConfigureAwait(true);
                }

                break;
        }
    }

    protected override void Resolve()
    {
    }

    /// <summary>A save, archive or default change is in flight: Cancel and Back keep their own
    /// states, so the shell prevents leaving while this is true.</summary>
    public bool IsOperationRunning => writes > 0;

    /// <summary>Leaves the wizard states without touching the server.</summary>
    public void EndSteps()
    {
        // Any open dialog is dropped first so it does not outlive the wizard, and the notice is
        // cleared so it does not carry over to the list.
        CloseDialog();
        fromEditor = false;
        SetMode(DesignsMode.List);
        ClearNotice();
    }

    /// <summary>Counts server calls so the shell can keep the page away while one is running —
    /// Cancel during a save must not pull the page out from under it.</summary>
    private DesignsServices Counting(DesignsServices real) => real with
    {
        SaveDesign = design => Counted(real.SaveDesign, design),
        SaveStock = stock => Counted(real.SaveStock, stock),
        Assign = request => Counted(real.Assign, request),
        SaveTemplate = template => Counted(real.SaveTemplate, template),
    };

    /// <summary>
    /// Increments before the call and decrements in finally, so the count drops even when the write
    /// throws. Example: a rename and a default change overlapping give writes 1, 2, 1, 0, and
    /// IsOperationRunning stays true until both end.
    /// </summary>
    private async Task<TResult> Counted<TArgument, TResult>(
        Func<TArgument, Task<TResult>> write, TArgument argument)
    {
        writes++;
        try
        {
            return await write(argument).ConfigureAwait(true);
        }
        finally
        {
            writes--;
        }
    }

    /// <summary>
    /// Raises every property derived from mode, including CanNext and NextDisabledReason because
    /// they switch on it; a new mode-dependent property has to be added here to refresh.
    /// </summary>
    private void SetMode(DesignsMode next)
    {
        mode = next;
        Notify(nameof(Mode));
        Notify(nameof(IsList));
        Notify(nameof(IsPaper));
        Notify(nameof(IsFormat));
        Notify(nameof(IsEditor));
        Notify(nameof(HidesTabs));
        Notify(nameof(HasUnsavedChanges));
        Notify(nameof(IsStepOne));
        Notify(nameof(IsStepOneDone));
        Notify(nameof(IsStepTwo));
        Notify(nameof(CanNext));
        Notify(nameof(NextDisabledReason));
    }

    /// <summary>
    /// Only writer of the notice fields; text and tone are set together before any notification is
    /// raised.
    /// </summary>
    private void Say(string sentence, InlineNoticeTone tone)
    {
        notice = sentence;
        noticeTone = tone;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(NoticeTone));
    }

    /// <summary>
    /// An empty sentence hides the notice through HasNotice, and the tone resets to Positive.
    /// </summary>
    private void ClearNotice() => Say(string.Empty, InlineNoticeTone.Positive);


    public DesignsDialog Dialog => dialog;

    /// <summary>
    /// The dialog field holds a single value, so opening one dialog replaces whichever was shown.
    /// </summary>
    public bool IsDialogOpen => dialog != DesignsDialog.None;
    public bool IsAddSizeOpen => dialog == DesignsDialog.AddSize;
    public bool IsCategoriesOpen => dialog == DesignsDialog.Categories;
    public bool IsRenameOpen => dialog == DesignsDialog.Rename;

    /// <summary>
    /// The leave, size archive and design archive questions share one confirmation surface and
    /// differ only in the question built into confirm.
    /// </summary>
    public bool IsConfirmOpen => dialog is DesignsDialog.Leave
        or DesignsDialog.ArchiveSize or DesignsDialog.ArchiveDesign;

    public AddSizeViewModel? AddSize => addSize;
    public CategoriesDialogViewModel? Categories => categories;
    public DesignsQuestionViewModel? Confirm => confirm;

    private AddSizeViewModel? addSize;
    private CategoriesDialogViewModel? categories;
    private DesignsQuestionViewModel? confirm;

    private string renameText = string.Empty;
    private string renameBanner = string.Empty;
    private DesignCardViewModel? renaming;
    private bool isRenaming;

    public string RenameText
    {
        get => renameText;
        set
        {
            // Null from a binding is stored as empty, and unchanged text raises no notification.
            string next = value ?? string.Empty;
            if (string.Equals(renameText, next, StringComparison.Ordinal))
            {
                return;
            }

            renameText = next;
            Notify(nameof(RenameText));
        }
    }

    public string RenameBanner => renameBanner;
    public bool HasRenameBanner => renameBanner.Length > 0;

    public string RenameTitle => words.Text(BarcodeLabelsDesignsStringKeys.RenameTitle);
    public string RenameBoxName => words.Text(BarcodeLabelsDesignsStringKeys.EditorName);
    public string RenameSaveText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonSave);
    public string RenameCancelText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonCancel);

    public string KeySave => words.KeySave;
    public string KeyEnterLegend => words.KeyEnter;

    /// <summary>
    /// Width per dialog; every confirmation question shares the default.
    /// </summary>
    public double DialogWidth => dialog switch
    {
        DesignsDialog.AddSize => 820,
        DesignsDialog.Categories => 600,
        DesignsDialog.Rename => 460,
        _ => 560,
    };

    /// <summary>
    /// Categories and confirmation titles come from their own view models, which are null once
    /// closed, hence the empty fallbacks.
    /// </summary>
    public string DialogName => dialog switch
    {
        DesignsDialog.AddSize => words.Text(BarcodeLabelsDesignsStringKeys.AddTitle),
        DesignsDialog.Categories => categories?.Title ?? string.Empty,
        DesignsDialog.Rename => words.Text(BarcodeLabelsDesignsStringKeys.RenameTitle),
        _ => confirm?.Title ?? string.Empty,
    };

    /// <summary>Opens Add a size fresh, with the current device's samples to draw.</summary>
    public Task BeginAddSizeAsync()
    {
        // Without loaded samples nothing can be drawn, so the dialog is not opened at all.
        var set = Samples.Set;
        if (set is null)
        {
            return Task.CompletedTask;
        }

        // Each opening builds a new view model, so a previous attempt's input is not reused.
        var window = new AddSizeViewModel(services, words, device, set);
        window.CloseRequested += (_, _) => CloseDialog();
        // The typed name is read at save time and shown only if the reloaded paper list has no
        // selection for the new size.
        window.Saved += (_, uid) => _ = OnSizeAddedAsync(uid, window.Name.Trim());
        addSize = window;
        OpenDialog(DesignsDialog.AddSize);
        // The dialog is already open while StartAsync runs, so it shows during its own loading.
        return window.StartAsync();
    }

    /// <summary>A new size was saved: reload the sizes and select it, so the wizard offers
    /// Next.</summary>
    private async Task OnSizeAddedAsync(Guid uid, string typedName)
    {
        CloseDialog();
        // Only the snapshot is reread here, not a full LoadAsync, so cards and drawings stay as
        // they are while the wizard is open.
        snapshot = await Task.Run(services.ReadSnapshot).ConfigureAwait(true);
        // The new uid in hyphenated D form is passed as the code Paper.Load should select.
        Paper.Load(snapshot.CustomStocks, uid.ToString("D"));
        var made = Paper.SelectedStock;
        string name = made is null ? typedName : words.StockName(made);
        Say(words.Text(BarcodeLabelsDesignsStringKeys.AddSaved, ("name", name)), InlineNoticeTone.Positive);
        Notify(nameof(CanNext));
    }

    /// <summary>Begins Remove on a paper tile: a custom size's name is named in the question
    /// and in the notice. Tiles that are not custom are ignored.</summary>
    public void BeginArchiveSize(PaperTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // Built-in sizes are ignored.
        if (!tile.IsCustom)
        {
            return;
        }

        ClearNotice();
        // The question captures the tile's stock; confirming runs ArchiveSizeAsync, and keeping
        // only closes.
        confirm = new DesignsQuestionViewModel(
            words,
            words.Text(BarcodeLabelsDesignsStringKeys.PaperArchiveTitle, ("name", tile.Stock.Name)),
            words.Text(BarcodeLabelsDesignsStringKeys.PaperArchiveConsequence),
            words.Text(BarcodeLabelsDesignsStringKeys.PaperArchiveConfirm),
            words.Text(BarcodeLabelsDesignsStringKeys.PaperArchiveKeep),
            () => ArchiveSizeAsync(tile.Stock),
            CloseDialog);
        OpenDialog(DesignsDialog.ArchiveSize);
    }

    private async Task ArchiveSizeAsync(LabelStock stock)
    {
        // The stored record is found by code in the current snapshot because that record is what
        // gets saved; if it is gone, the dialog just closes.
        var stored = snapshot.CustomStocks.FirstOrDefault(each => each.Stock.Code == stock.Code);
        if (stored is null)
        {
            CloseDialog();
            return;
        }

        // Archiving is a save with IsActive false. The dialog closes whatever the outcome, and
        // refusals go to the page notice.
        var outcome = await services.SaveStock(stored with { IsActive = false }).ConfigureAwait(true);
        CloseDialog();
        // The guard verdict says whether the call ran at all; the result verdict says whether the
        // size was stored.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Say(DesignsRefusals.Of(words, outcome.Verdict), InlineNoticeTone.Danger);
            return;
        }

        if (outcome.Result.Verdict != LabelStockVerdict.Saved)
        {
            Say(DesignsRefusals.OfStock(words, outcome.Result, stock.Name), InlineNoticeTone.Danger);
            return;
        }

        snapshot = await Task.Run(services.ReadSnapshot).ConfigureAwait(true);
        // If the archived size was the selected one, an empty code is passed so it stays
        // unselected; otherwise the current selection's code is kept. Example: archiving size A
        // while B is selected keeps B.
        Paper.Load(snapshot.CustomStocks, Paper.SelectedStock?.Code == stock.Code ? string.Empty : Paper.SelectedStock?.Code ?? string.Empty);
        Say(words.Text(BarcodeLabelsDesignsStringKeys.PaperArchived, ("name", stock.Name)), InlineNoticeTone.Positive);
        Notify(nameof(CanNext));
    }

    /// <summary>Opens the categories dialog for a design that can be used for categories.</summary>
    public void BeginCategories(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Cards that cannot be used for categories are ignored.
        if (!card.CanUseForCategories)
        {
            return;
        }

        ClearNotice();
        // The dialog gets the current snapshot for existing assignments, and the design name is
        // captured now so the notice can still name it after the reload.
        var window = new CategoriesDialogViewModel(services, words, card.Uid, card.Name, snapshot);
        window.CloseRequested += (_, _) => CloseDialog();
        window.Saved += (_, count) => _ = OnCategoriesSavedAsync(card.Name, count);
        categories = window;
        OpenDialog(DesignsDialog.Categories);
    }

    private async Task OnCategoriesSavedAsync(string designName, int count)
    {
        CloseDialog();
        // The reload rebuilds the cards' category lists before the notice is posted.
        await ReloadAsync().ConfigureAwait(true);
        // The count selects the plural form of the message.
        Say(words.Plural(
            BarcodeLabelsDesignsStringKeys.SavedCategories,
            count,
            ("name", designName)), InlineNoticeTone.Positive);
    }

    public void BeginRename(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (!card.CanRename)
        {
            return;
        }

        ClearNotice();
        renaming = card;
        // Prefilled with the current name and a cleared banner, so a previous attempt's error does
        // not show.
        renameText = card.Name;
        renameBanner = string.Empty;
        Notify(nameof(RenameText));
        Notify(nameof(RenameBanner));
        Notify(nameof(HasRenameBanner));
        OpenDialog(DesignsDialog.Rename);
    }

    public async Task RenameAsync()
    {
        // isRenaming blocks a second submit while a save is awaited; a card without a design
        // cannot be renamed here.
        if (isRenaming || renaming?.Design is not LabelDesign design)
        {
            return;
        }

        // Whitespace-only input counts as missing and keeps the dialog open with a banner.
        string name = renameText.Trim();
        if (name.Length == 0)
        {
            SayRename(words.Text(BarcodeLabelsDesignsStringKeys.RefusedNameMissing));
            return;
        }

        // A trimmed name equal to the current one closes without saving. The comparison is
        // ordinal, so a change in letter case alone still saves.
        if (string.Equals(name, design.Name, StringComparison.Ordinal))
        {
            CloseDialog();
            return;
        }

        isRenaming = true;
        try
        {
            // Refusals go to the dialog's banner rather than the page notice, so the name can be
            // corrected in place.
            var outcome = await services.SaveDesign(design with { Name = name }).ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                SayRename(DesignsRefusals.Of(words, outcome.Verdict));
                return;
            }

            if (outcome.Result.Verdict != LabelDesignVerdict.Saved)
            {
                SayRename(DesignsRefusals.OfDesign(words, outcome.Result, name));
                return;
            }

            CloseDialog();
            await ReloadAsync().ConfigureAwait(true);
            // Found again by uid because the reload replaced every card instance.
            SelectedCard = allCards.FirstOrDefault(card => card.Uid == design.Uid);
            Say(words.Text(BarcodeLabelsDesignsStringKeys.SavedRenamed, ("name", name)), InlineNoticeTone.Positive);
        }
        finally
        {
            isRenaming = false;
        }
    }

    private void SayRename(string sentence)
    {
        renameBanner = sentence;
        Notify(nameof(RenameBanner));
        Notify(nameof(HasRenameBanner));
    }

    public void BeginArchive(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        ClearNotice();
        confirm = new DesignsQuestionViewModel(
            words,
            words.Text(BarcodeLabelsDesignsStringKeys.ArchiveTitle, ("name", card.Name)),
            words.Text(BarcodeLabelsDesignsStringKeys.ArchiveConsequence),
            words.Text(BarcodeLabelsDesignsStringKeys.ArchiveConfirm),
            words.Text(BarcodeLabelsDesignsStringKeys.ArchiveKeep),
            () => ArchiveAsync(card),
            CloseDialog);
        OpenDialog(DesignsDialog.ArchiveDesign);
    }

    private async Task ArchiveAsync(DesignCardViewModel card)
    {
        // A design card archives its design and a template card its template; a card with neither
        // only closes the dialog.
        if (card.Design is LabelDesign design)
        {
            // The dialog closes only after the save returns, so the question stays open during the
            // write.
            var outcome = await services.SaveDesign(design with { IsActive = false }).ConfigureAwait(true);
            CloseDialog();
            if (!Succeeded(outcome, design.Name))
            {
                return;
            }
        }
        else if (card.Template is LabelTemplate template)
        {
            var outcome = await services.SaveTemplate(template with { IsActive = false }).ConfigureAwait(true);
            CloseDialog();
            if (!SucceededTemplate(outcome))
            {
                return;
            }
        }
        else
        {
            CloseDialog();
            return;
        }

        // Reached only after a successful save; the notice uses the name of the card captured
        // before the reload.
        await ReloadAsync().ConfigureAwait(true);
        Say(words.Text(BarcodeLabelsDesignsStringKeys.SavedArchived, ("name", card.Name)), InlineNoticeTone.Positive);
    }

    private void BeginLeave()
    {
        // An unnamed design is described by its format's name in the question.
        string name = Editor.Name.Trim().Length > 0
            ? Editor.Name.Trim()
            : words.FormatName(Editor.Format);

        confirm = new DesignsQuestionViewModel(
            words,
            words.Text(BarcodeLabelsDesignsStringKeys.LeaveTitle),
            words.Text(BarcodeLabelsDesignsStringKeys.LeaveConsequence, ("name", name)),
            words.Text(BarcodeLabelsDesignsStringKeys.LeaveConfirm),
            words.Text(BarcodeLabelsDesignsStringKeys.LeaveKeep),
            LeaveAsync,
            CloseDialog);
        OpenDialog(DesignsDialog.Leave);
    }

    /// <summary>
    /// Leaving discards editor changes simply by switching mode; nothing is written or reverted
    /// here.
    /// </summary>
    private Task LeaveAsync()
    {
        CloseDialog();
        SetMode(DesignsMode.List);
        return Task.CompletedTask;
    }

    public void CloseDialog()
    {
        // Closing when nothing is open raises no notifications.
        if (dialog == DesignsDialog.None)
        {
            return;
        }

        // Every dialog view model and the rename target are dropped together, whichever dialog was
        // open, so the next dialog starts from scratch.
        dialog = DesignsDialog.None;
        addSize = null;
        categories = null;
        confirm = null;
        renaming = null;

        NotifyDialog();
    }

    /// <summary>
    /// Other dialog fields are left alone; callers set the matching view model first, and
    /// CloseDialog clears them all.
    /// </summary>
    private void OpenDialog(DesignsDialog which)
    {
        dialog = which;
        NotifyDialog();
    }

    private void NotifyDialog()
    {
        Notify(nameof(Dialog));
        Notify(nameof(IsDialogOpen));
        Notify(nameof(IsAddSizeOpen));
        Notify(nameof(IsCategoriesOpen));
        Notify(nameof(IsRenameOpen));
        Notify(nameof(IsConfirmOpen));
        Notify(nameof(AddSize));
        Notify(nameof(Categories));
        Notify(nameof(Confirm));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogName));
    }

    // --- list state ----------------------------------------------------------

    public IReadOnlyList<DesignCardViewModel> AllCards => allCards;

    /// <summary>
    /// One card per active design on a paper this machine knows, then one per older template
    /// still in use, each naming the categories it is the label for; then the size chips and the
    /// list under the chosen chip.
    /// </summary>
    private void BuildCards()
    {
        // Rebuilt from scratch on every load with new instances, so callers find a selection again
        // by uid afterwards.
        allCards.Clear();
        // Category uid to name; ToDictionary throws if the snapshot repeats a uid.
        var categories = snapshot.Categories.ToDictionary(each => each.Uid, each => each.Name);
        // Assignments map category uid to design or template uid, so this yields the names of
        // categories pointing at this uid, skipping any missing from the snapshot. Example: {c1→d,
        // c2→d, c3→e} gives the names of c1 and c2 for d.
        IReadOnlyList<string> UsedFor(IReadOnlyDictionary<Guid, Guid> assignments, Guid uid) =>
            [.. assignments.Where(pair => pair.Value == uid && categories.ContainsKey(pair.Key))
                .Select(pair => categories[pair.Key])];

        foreach (var design in snapshot.Designs.Where(each => each.IsActive))
        {
            // Built-in stocks are looked up before custom ones, so a custom stock sharing a
            // built-in code is not used here.
            var stock = LabelStocks.Find(design.StockCode)
                ?? snapshot.CustomStocks.FirstOrDefault(each => each.Stock.Code == design.StockCode)?.Stock;
            // A design on a paper that is gone cannot be drawn or printed, so it has no card.
            if (stock is null)
            {
                continue;
            }

            allCards.Add(new DesignCardViewModel(words, design, stock, design.IsDefault, UsedFor(snapshot.DesignAssignments, design.Uid)));
        }

        // Template cards need no paper lookup and always follow the design cards.
        foreach (var template in snapshot.OlderTemplates.Where(each => each.IsActive))
        {
            allCards.Add(new DesignCardViewModel(words, template, template.IsDefault, UsedFor(snapshot.TemplateAssignments, template.Uid)));
        }

        // Filters first, so ApplyFilter uses the chip BuildFilters kept or reset.
        BuildFilters();
        ApplyFilter();
    }

    private void BuildFilters()
    {
        // The chosen chip is remembered by key because its instance is about to be replaced; if
        // that size has no cards left, the All chip is chosen.
        string keepKey = selectedFilter?.Key ?? AllSizesKey;

        Filters.Clear();
        Filters.Add(new ChipOption(
            AllSizesKey,
            words.Text(BarcodeLabelsDesignsStringKeys.ListFilterAll),
            words.Formatter.Count(allCards.Count),
            StatTone.Neutral));

        // One chip per distinct size key, in card order, labelled with the first card's width and
        // height and the group's count.
        foreach (var group in allCards.GroupBy(card => card.SizeKey))
        {
            DesignCardViewModel first = group.First();
            Filters.Add(new ChipOption(
                group.Key,
                words.Size(first.WidthMicrometres, first.HeightMicrometres),
                words.Formatter.Count(group.Count()),
                StatTone.Neutral));
        }

        // Written to the field directly, bypassing the setter, so ApplyFilter is not run twice;
        // BuildCards calls it next.
        selectedFilter = Filters.FirstOrDefault(option => option.Key == keepKey) ?? Filters[0];
        Notify(nameof(SelectedFilter));
    }

    private void ApplyFilter()
    {
        string key = selectedFilter?.Key ?? AllSizesKey;

        Items.Clear();
        // Example: with size A on three cards and size B on one, choosing B puts one card and the
        // New tile in Items.
        foreach (var card in allCards.Where(card => key == AllSizesKey || card.SizeKey == key))
        {
            Items.Add(card);
        }

        // The New tile is always last, even when no card matches.
        Items.Add(newTile);

        // A selected card hidden by the filter is cleared through the property, so SelectedEntry
        // is notified too.
        if (selectedCard is not null && !Items.Contains(selectedCard))
        {
            SelectedCard = null;
        }

        Notify(nameof(IsEmpty));
    }

    private async Task DrawCardsAsync(int generation)
    {
        var samples = Samples.Set;
        if (samples is null || allCards.Count == 0)
        {
            return;
        }

        // The device, services and card list are captured so the worker thread does not see a
        // later load's values.
        LabelDeviceFacts facts = device;
        DesignsServices work = services;
        DesignCardViewModel[] cards = [.. allCards];

        IReadOnlyList<LabelDrawing> drawings = await Task.Run(() =>
        {
            // One composer is made for the whole pass and used only on the worker thread.
            DesignedLabelComposer composer = work.NewComposer();
            var computed = new List<LabelDrawing>();
            computed.AddRange(cards.Select(card => DrawCard(composer, card, samples, facts)));
            return (IReadOnlyList<LabelDrawing>)computed;
        }).ConfigureAwait(true);

        // A newer load has rebuilt allCards, so these drawings belong to discarded cards and are
        // not applied.
        if (generation != loadGeneration)
        {
            return;
        }

        // Cards and drawings are paired by index in the order Select produced them; both bounds
        // are checked.
        for (int index = 0; index < cards.Length && index < drawings.Count; index++)
        {
            LabelDrawing drawing = drawings[index];
            DesignCardViewModel card = cards[index];

            // An unsuitability is put into words only for design cards with a stock; template
            // cards and suitable drawings get an empty reason.
            string why = drawing.Explanation.Unsuitable is LabelUnsuitable unsuitable
                    && card.Design is LabelDesign design
                    && card.Stock is LabelStock stock
                ? words.Unsuitable(unsuitable, design.Format, stock)
                : string.Empty;

            card.ShowDrawing(drawing.Plan, why);
        }
    }

    private static LabelDrawing DrawCard(
        DesignedLabelComposer composer,
        DesignCardViewModel card,
        LabelPreviewSampleSet samples,
        LabelDeviceFacts facts)
    {
        // A design is drawn on its own stock, with its format's sample subject and an output for
        // that stock at the device's resolution.
        if (card.Design is LabelDesign design && card.Stock is LabelStock stock)
        {
            var request = LabelDesignDrawing.RequestFor(
                design.Format,
                stock,
                design.Choices,
                samples.For(design.Format).Subject);

            return LabelDesignDrawing.Draw(composer, request, LabelDesignDrawing.OutputFor(stock, facts.DotsPerInch));
        }

        // Any card without both a design and a stock is drawn as a template, from the general
        // sample subject with a roll output at the device's resolution.
        var templateRequest = new DesignedLabelRequest(
            samples.General.Subject,
            LabelRunDesign.ForTemplate(card.Template!),
            1,
            false);

        return LabelDesignDrawing.Draw(composer, templateRequest, LabelRunOutput.Roll(facts.DotsPerInch));
    }

    // --- editor --------------------------------------------------------------

    public Task EditAsync(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // Only editable design cards with a known stock open; anything else returns a completed
        // task unchanged.
        if (!card.CanEdit || card.Design is not LabelDesign design || card.Stock is not LabelStock stock)
        {
            return Task.CompletedTask;
        }

        ClearNotice();
        // The editor opens fresh, so the return path for changing paper or format is reset.
        fromEditor = false;
        // Size attributes are given before Open, so the editor opens against the snapshot's
        // values.
        Editor.SetSizeAttributes(snapshot.SizeAttributes);
        Editor.Open(design, stock, device);
        SetMode(DesignsMode.Editor);
        return Task.CompletedTask;
    }

    public async Task DuplicateAsync(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (!card.CanDuplicate || card.Design is not LabelDesign original)
        {
            return;
        }

        // Example: if the duplicate name for a design is already used by an active design,
        // FreeCopyNameFor tries the numbered form from 2 upward.
        string copyName = FreeCopyNameFor(words.Text(BarcodeLabelsDesignsStringKeys.DuplicateName, ("name", original.Name)), original.Name);
        // The copy is built with Guid.Empty as its uid; the uid it ends up with is read from the
        // save's result below.
        var copy = new LabelDesign(Guid.Empty, copyName, original.Format, original.StockCode, original.Choices, "", false, true, 1, 0L);

        var outcome = await services.SaveDesign(copy).ConfigureAwait(true);
        if (!Succeeded(outcome, copyName))
        {
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
        SelectedCard = allCards.FirstOrDefault(each => each.Uid == outcome.Result.Uid);
        Say(words.Text(BarcodeLabelsDesignsStringKeys.SavedCopy, ("name", copyName)), InlineNoticeTone.Positive);
    }

    public async Task MakeDefaultAsync(DesignCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (!card.CanMakeDefault)
        {
            return;
        }

        // For a design, a single save with IsDefault true; this page writes nothing else for that
        // case.
        if (card.Design is LabelDesign design)
        {
            var outcome = await services.SaveDesign(design with { IsDefault = true }).ConfigureAwait(true);
            if (!Succeeded(outcome, design.Name))
            {
                return;
            }
        }
        else if (card.Template is LabelTemplate template)
        {
            // For a template, the current default design, if any, is cleared first; if that is
            // refused, the method stops before saving the template. Only designs are searched
            // here.
            LabelDesign? current = allCards.Select(each => each.Design).FirstOrDefault(each => each is not null && each.IsDefault);
            if (current is not null)
            {
                var freeing = await services.SaveDesign(current with { IsDefault = false }).ConfigureAwait(true);
                if (!Succeeded(freeing, current.Name))
                {
                    return;
                }
            }

            var outcome = await services.SaveTemplate(template with { IsDefault = true }).ConfigureAwait(true);
            if (!SucceededTemplate(outcome))
            {
                return;
            }
        }

        // One reload after all writes have succeeded.
        await ReloadAsync().ConfigureAwait(true);
        Say(words.Text(BarcodeLabelsDesignsStringKeys.SavedDefault, ("name", card.Name)), InlineNoticeTone.Positive);
    }

    private string FreeCopyNameFor(string first, string original)
    {
        // Names of active designs, trimmed and compared without case, so a trailing space or a
        // change of case still counts as taken.
        var taken = new HashSet<string>(
            snapshot.Designs.Where(design => design.IsActive).Select(design => design.Name.Trim()),
            StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(first))
        {
            return first;
        }

        // Starts at 2 because the unnumbered form counts as the first; the loop has no upper bound
        // and ends at the first free name.
        for (int number = 2; ; number++)
        {
            string candidate = words.Text(
                BarcodeLabelsDesignsStringKeys.DuplicateNameNumbered,
                ("name", original),
                ("number", words.Formatter.Count(number)));

            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// True only when the guard let the call run and the design was stored; otherwise the refusal
    /// is posted as a Danger notice that can name the design.
    /// </summary>
    private bool Succeeded(GuardedOutcome<LabelDesignOutcome> outcome, string name)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Say(DesignsRefusals.Of(words, outcome.Verdict), InlineNoticeTone.Danger);
            return false;
        }

        if (outcome.Result.Verdict != LabelDesignVerdict.Saved)
        {
            Say(DesignsRefusals.OfDesign(words, outcome.Result, name), InlineNoticeTone.Danger);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same two checks for templates; the template refusal text takes no name.
    /// </summary>
    private bool SucceededTemplate(GuardedOutcome<LabelTemplateOutcome> outcome)
    {
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Say(DesignsRefusals.Of(words, outcome.Verdict), InlineNoticeTone.Danger);
            return false;
        }

        if (outcome.Result.Verdict != LabelTemplateVerdict.Saved)
        {
            Say(DesignsRefusals.OfTemplate(words, outcome.Result), InlineNoticeTone.Danger);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A full load, so cards, filters and drawings are rebuilt and any load already running is
    /// superseded.
    /// </summary>
    private async Task ReloadAsync()
    {
        await LoadAsync().ConfigureAwait(true);
    }

    // --- navigation ----------------------------------------------------------

    public Task BeginNewDesignAsync()
    {
        ClearNotice();
        fromEditor = false;
        // The default design's paper; a default template card is skipped because it has no design.
        string? defaultCode = allCards.FirstOrDefault(card => card.IsDefault && card.Design is not null)?.Stock?.Code;
        // Priority: the paper last chosen in the wizard, then the default design's paper, then the
        // fallback code.
        Paper.Load(snapshot.CustomStocks, Paper.SelectedStock?.Code ?? defaultCode ?? FallbackPaper);
        SetMode(DesignsMode.Paper);
        return Task.CompletedTask;
    }

    public async Task NextAsync()
    {
        // The mode switches before the format step loads, so the step shows while it works; coming
        // from the editor, its current format is passed to preselect.
        if (mode == DesignsMode.Paper && Paper.SelectedStock is LabelStock paper)
        {
            SetMode(DesignsMode.Format);
            await Formats.BeginAsync(paper, device, fromEditor ? Editor.Format : null)
                .ConfigureAwait(true);
            // Raised again because the format step's availability is known only after BeginAsync
            // finishes.
            Notify(nameof(CanNext));
            Notify(nameof(NextDisabledReason));
            return;
        }

        // Moving to the editor needs the format step to allow Next, plus both a chosen format and
        // a paper.
        if (mode == DesignsMode.Format && Formats.CanNext && Formats.SelectedFormat is LabelFormat format
            && Formats.Stock is LabelStock chosen)
        {
            // From the editor, paper and format change in place so the rest of the design is kept;
            // otherwise a new design opens under a free name.
            if (fromEditor)
            {
                Editor.ChangePaper(chosen);
                Editor.ChangeFormat(format);
            }
            else
            {
                Editor.SetSizeAttributes(snapshot.SizeAttributes);
                Editor.OpenForFormat(format, chosen, FreeNameFor(format), device);
            }

            // Reset so leaving the editor later goes to the list rather than back into the wizard.
            fromEditor = false;
            SetMode(DesignsMode.Editor);
        }
    }

    /// <summary>
    /// Back exists only on the format step; on the paper step it does nothing.
    /// </summary>
    public void Back()
    {
        if (mode == DesignsMode.Format)
        {
            SetMode(DesignsMode.Paper);
        }
    }

    /// <summary>Leaves the wizard or editor without persisting; unsaved editor changes are
    /// asked about first.</summary>
    public bool RequestLeave()
    {
        // Escape closes an open dialog before anything else.
        if (IsDialogOpen)
        {
            CloseDialog();
            return true;
        }

        switch (mode)
        {
            case DesignsMode.Paper:
            case DesignsMode.Format:
                // The mode is chosen before fromEditor is reset, so a wizard opened from the
                // editor returns there.
                SetMode(fromEditor ? DesignsMode.Editor : DesignsMode.List);
                fromEditor = false;
                return true;

            case DesignsMode.Editor:
                // A dirty editor asks first through the leave question; a clean one goes straight
                // to the list.
                if (Editor.IsDirty)
                {
                    BeginLeave();
                    return true;
                }

                SetMode(DesignsMode.List);
                return true;

            default:
                // The list itself has nothing open to let go of: the shell decides what this
                // Escape does on the page.
                return false;
        }
    }

    public void ChangePaper()
    {
        if (mode != DesignsMode.Editor)
        {
            return;
        }

        // Enters the paper step from the editor with the editor's stock preselected; NextAsync
        // then applies the choice in place.
        fromEditor = true;
        Paper.Load(snapshot.CustomStocks, Editor.Stock.Code);
        SetMode(DesignsMode.Paper);
    }

    public async Task ChangeFormatAsync()
    {
        if (mode != DesignsMode.Editor)
        {
            return;
        }

        fromEditor = true;
        // The paper list is loaded too, so Back from the format step lands on the editor's stock.
        Paper.Load(snapshot.CustomStocks, Editor.Stock.Code);
        SetMode(DesignsMode.Format);
        await Formats.BeginAsync(Editor.Stock, device, Editor.Format).ConfigureAwait(true);
        Notify(nameof(CanNext));
        Notify(nameof(NextDisabledReason));
    }

    /// <summary>
    /// The save goes through the editor, and its Saved event drives the return to the list.
    /// </summary>
    public Task SaveEditorAsync() => Editor.SaveAsync();

    private async Task OnEditorSavedAsync(Guid uid)
    {
        // Read first so the notice names the design as it was saved.
        string name = Editor.Name.Trim();

        SetMode(DesignsMode.List);
        await ReloadAsync().ConfigureAwait(true);
        // The saved design's card is found by the uid the editor reported.
        SelectedCard = allCards.FirstOrDefault(card => card.Uid == uid);

        Say(words.Text(BarcodeLabelsDesignsStringKeys.SavedDesign, ("name", name)), InlineNoticeTone.Positive);
    }

    private string FreeNameFor(LabelFormat format)
    {
        // Same scheme as FreeCopyNameFor with the format's name as the base: the plain name, then
        // the numbered form from 2 upward.
        string first = words.FormatName(format);

        var taken = new HashSet<string>(
            snapshot.Designs.Where(design => design.IsActive).Select(design => design.Name.Trim()),
            StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(first))
        {
            return first;
        }

        for (int number = 2; ; number++)
        {
            string candidate = words.Text(
                BarcodeLabelsDesignsStringKeys.NewNameNumbered,
                ("name", first),
                ("number", words.Formatter.Count(number)));

            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Groups category names by the uid they point at, appending to usedBy; assignments whose
    /// category is missing from the snapshot are skipped.
    /// </summary>
    private void CollectCategoryNames(IReadOnlyDictionary<Guid, Guid> assignments, Dictionary<Guid, List<string>> usedBy)
    {
        foreach (var (category, design) in assignments)
        {
            // Each lookup scans the snapshot's category list.
            if (snapshot.Categories.FirstOrDefault(each => each.Uid == category)?.Name is string categoryName)
            {
                if (!usedBy.TryGetValue(design, out var categories))
                {
                    categories = [];
                    usedBy[design] = categories;
                }

                categories.Add(categoryName);
            }
        }
    }

    /// <summary>
    /// Returns a new list of the names sorted by current culture without case; an unknown uid gives
    /// an empty list.
    /// </summary>
    private IReadOnlyList<string> CategoryNamesOf(Guid uid, Dictionary<Guid, List<string>> usedBy)
    {
        if (!usedBy.TryGetValue(uid, out var names))
        {
            return [];
        }

        var ordered = new List<string>();
        ordered.AddRange(names.Order(StringComparer.CurrentCultureIgnoreCase));
        return ordered;
    }
}
