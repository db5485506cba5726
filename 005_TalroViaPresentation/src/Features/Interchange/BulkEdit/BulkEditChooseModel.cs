using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// What the choose step holds, and how it turns into the products behind the table.
///
/// The sources compose in the order they are picked. Each resolves on its own,
/// so taking one twice replaces it rather than adding a second chip, and
/// removing one takes only its rows.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class BulkEditChooseModel : INotifyPropertyChanged
{
    /// <summary>The most documents one read offers. A fuller list says so
    /// rather than running on.</summary>
    private const int DocumentLimit = 30;

    /// <summary>The first names the pile shows.</summary>
    private const int NamesShown = 8;

    /// <summary>The most picks one list shows; a search narrows the rest.</summary>
    private const int PickLimit = 300;

    /// <summary>The most library records a title lookup reads.</summary>
    private const int ImportLookupLimit = 1000;

    /// <summary>The page each read of the library asks for.</summary>
    private const int ImportPage = 200;

    /// <summary>The chosen names a filter's title spells out before it counts the rest.</summary>
    private const int TitleNames = 3;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly BulkEditPageServices services;
    private readonly object refreshGate = new();

    private int allActiveCount;
    private BulkEditChooserLists lists = BulkEditChooserLists.Empty;
    private BulkEditStart selected = BulkEditStart.Filter;
    private bool isBusy;
    private int generation;
    private bool bringOptions = true;
    private string pickSearch = string.Empty;
    private string documentSearch = string.Empty;
    private int documentGeneration;
    private bool picksCapped;
    private bool documentsCapped;
    private BulkEditDocumentKindChoice? documentKind;
    private BulkEditImportKindChoice? importKind;
    private string importSearch = string.Empty;
    private int importGeneration;
    private bool importsCapped;
    private string importsNote = string.Empty;
    private string codesText = string.Empty;
    private string unknownCodes = string.Empty;
    private bool filterArchived;
    private IReadOnlyList<string> names = Array.Empty<string>();
    private int totalCount;
    private bool worklistsLoaded;
    /// <summary>The members a LOCKED model is bounded by, or <c>null</c>.</summary>
    /// <remarks>
    /// <see cref="LockTo"/> bounds the same step to a member set: only the
    /// filter is offered, read over those members. Unlocked, this is null and
    /// the model is the store-wide chooser, unchanged.
    /// </remarks>
    private HashSet<Guid>? lockedMembers;

    /// <summary>
    /// Needs the three services before anything else: the filter pickers are wired first so their
    /// first change already recounts, and Resolve builds the cards so that the first one (always
    /// Filter, in either mode) can be selected.
    /// </summary>
    internal BulkEditChooseModel(ILocaliser localiser, IValueFormatter formatter, BulkEditPageServices services)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        this.localiser = localiser;
        this.formatter = formatter;
        this.services = services;
        Starts = new ObservableCollection<BulkEditStartRow>();
        WireFilter();
        Resolve();
        // Resolve selects the row whose start matches the current selection, which starts as
        // Filter, so this only restates that Filter is the first card on a new model.
        Starts[0].IsSelected = true;
    }

    /// <summary>A resolved source floored to the bound members; unbounded, it stands as resolved.</summary>
    private BulkEditSourceResult Restrict(BulkEditSourceResult result)
    {
        var only = lockedMembers;
        return only is null
            ? result
            : result with { ProductUids = result.ProductUids.Where(only.Contains).ToList() };
    }

    /// <summary>Whether this model is bounded to a member set.</summary>
    public bool IsLockedToList => lockedMembers is not null;

    /// <summary>
    /// Bounds this model to <paramref name="members"/>: every source the
    /// menu offers is floored to them, and resolving reads only their
    /// facets. The same step otherwise — the offered choices, the
    /// counting and the page contract are unchanged.
    /// </summary>
    public void LockTo(IEnumerable<Guid> members)
    {
        // The members are copied into a set of our own, so later changes to the caller's sequence
        // do not move the bound, and duplicates collapse to one member.
        ArgumentNullException.ThrowIfNull(members);
        var set = new HashSet<Guid>();
        foreach (var each in members)
            set.Add(each);
        lockedMembers = set;
        // Chips from the store-wide chooser may name products outside the bound, so they are
        // dropped before the model becomes bounded; selection goes back to Filter, the only card a
        // bounded model offers.
        Sources.Clear();
        selected = BulkEditStart.Filter;
        Resolve();
        NotifyCards();
    }

    /// <summary>Releases the bound, so the model answers for the whole store
    /// again — used by an unscoped page that builds its own model and needs
    /// no leftover bound from a locked pivot.</summary>
    public void Unlock()
    {
        // The filter index read while bounded covers only the members, so it is reset to empty
        // here; it holds nothing until the next RefreshAsync reads the whole store again.
        lockedMembers = null;
        Sources.Clear();
        filterIndex = BulkEditFilterIndex.Empty;
        Resolve();
        NotifyCards();
    }

    /// <summary>
    /// What is picked, in the order it was taken.
    /// </summary>
    public ObservableCollection<BulkEditChosenSource> Sources { get; } = new();

    public BatchCollection<BulkEditPickRow> Picks { get; } = new();
    public BatchCollection<BulkEditDocumentRow> Documents { get; } = new();
    public BatchCollection<BulkEditDocumentRow> Imports { get; } = new();

    /// <summary>The library's own partition, in the order the store files it.</summary>
    public IReadOnlyList<BulkEditImportKindChoice> ImportKinds { get; private set; }
        = Array.Empty<BulkEditImportKindChoice>();

    public ObservableCollection<BulkEditWorklistRow> Worklists { get; } = new();
    public ObservableCollection<BulkEditStartRow> Starts { get; }
    public IReadOnlyList<BulkEditDocumentKindChoice> DocumentKinds { get; private set; } = Array.Empty<BulkEditDocumentKindChoice>();
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// How long the page waits after the last stroke before reading the
    /// store. A test sets it to zero.
    /// </summary>
    public TimeSpan DocumentDebounce { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Completes when the last keystroke's READ has finished.</summary>
    public Task PendingDocuments { get; private set; } = Task.CompletedTask;
    public Task PendingImports { get; private set; } = Task.CompletedTask;

    public string OpenKeyHint { get; internal set; } = string.Empty;
    public string MenusNote { get; internal set; } = string.Empty;
    public string MenusKeyNote { get; internal set; } = string.Empty;

    /// <summary>Publishes language, then refreshes the UI sources.</summary>
    private void Resolve()
    {
        // The rows are marked from the selected field after the rebuild, so a change of language
        // keeps the user on the same card.
        Starts.Clear();
        Starts.Add(new BulkEditStartRow(BulkEditStart.Filter,
            T(BulkEditPageStringKeys.ChooseKindFilter),
            T(BulkEditPageStringKeys.ChooseKindFilterDetail)));
        Starts.Add(new BulkEditStartRow(BulkEditStart.Supplier,
            T(BulkEditPageStringKeys.ChooseKindSupplier),
            T(BulkEditPageStringKeys.ChooseKindSupplierDetail)));
        Starts.Add(new BulkEditStartRow(BulkEditStart.Document,
            T(BulkEditPageStringKeys.ChooseKindDocument),
            T(BulkEditPageStringKeys.ChooseKindDocumentDetail)));
        // The library is offered only where it can be read. A query that cannot
        // answer offers no way in. A grant revoked mid-life reaches us as a guard
        // denial instead, and the panel says so when it is opened.
        if (services.ListImports is not null && (services.CanListImports?.Invoke() ?? true))
            Starts.Add(new BulkEditStartRow(BulkEditStart.Import,
                T(BulkEditImportStringKeys.Kind),
                T(BulkEditImportStringKeys.KindDetail)));
        Starts.Add(new BulkEditStartRow(BulkEditStart.Worklist,
            T(BulkEditPageStringKeys.ChooseKindWorklist),
            T(BulkEditPageStringKeys.ChooseKindWorklistDetail)));
        Starts.Add(new BulkEditStartRow(BulkEditStart.Codes,
            T(BulkEditPageStringKeys.ChooseKindCodes),
            T(BulkEditPageStringKeys.ChooseKindCodesDetail)));
        // The All active detail stays empty until RefreshAsync has counted the store, so a fresh
        // card never shows a zero count.
        Starts.Add(new BulkEditStartRow(BulkEditStart.AllActive,
            T(BulkEditPageStringKeys.ChooseKindAllActive),
            allActiveCount > 0
                ? localiser.Plural(BulkEditPageStringKeys.ChooseKindAllActiveDetail, allActiveCount,
                    Args(("count", formatter.Count(allActiveCount))))
                : string.Empty));
        // Cards are removed after all of them are built, so the filter keeps its place and its
        // words in either mode.
        if (lockedMembers is not null)
        {
            // Bounded to a member set there is only ONE way to choose:
            // the filter.
            foreach (var each in Starts.Where(row => row.Start != BulkEditStart.Filter).ToList())
                Starts.Remove(each);
        }
        // The row matching the selected field is marked, so a model just bounded, whose selection
        // went back to Filter, shows the Filter card as selected.
        foreach (var row in Starts)
            row.IsSelected = row.Start == selected;
        ResolveFilterWords();

        ImportKinds = new[]
        {
            new BulkEditImportKindChoice(Array.Empty<ImportRecordKind>(),
                T(BulkEditImportStringKeys.KindAll)),
            new BulkEditImportKindChoice(new[] { ImportRecordKind.ImportFile },
                T(BulkEditImportStringKeys.KindFiles)),
            new BulkEditImportKindChoice(new[] { ImportRecordKind.AddFromLibrary, ImportRecordKind.AddAll },
                T(BulkEditImportStringKeys.KindLibrary)),
        };
        // The choices are rebuilt with fresh words, so the previous choice is found again by its
        // kinds, compared in order, and not by reference. With no previous choice the empty kinds
        // match "all", the first entry.
        importKind = ImportKinds.FirstOrDefault(choice => choice.Kinds.SequenceEqual(importKind?.Kinds
            ?? Array.Empty<ImportRecordKind>())) ?? ImportKinds[0];

        // The import kind is never offered here and edition features remove others, so the list
        // can come out empty; then documentKind becomes null and ReadDocumentsAsync reads nothing.
        var kinds = Enum.GetValues<BulkEditDocumentKind>().Where(Offered).ToArray();
        var kindChoices = new List<BulkEditDocumentKindChoice>();
        kindChoices.AddRange(kinds.Select(kind => new BulkEditDocumentKindChoice(kind, T(DocumentKeyOf(kind)))));
        DocumentKinds = kindChoices;
        // Matched by kind, because the choice objects are new on every resolve; a kind the edition
        // no longer offers falls back to the first one.
        documentKind = DocumentKinds.FirstOrDefault(choice => choice.Kind == documentKind?.Kind)
            ?? (DocumentKinds.Count > 0 ? DocumentKinds[0] : null);

        // Keys are compared ordinally, and a view reads a word by its key; renaming a key here
        // means renaming it wherever the view looks it up.
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // How the visible controls name themselves.
            ["start"] = T(BulkEditPageStringKeys.ChooseStart),
            ["search"] = T(BulkEditPageStringKeys.ChooseSearch),
            ["nothing_matches"] = T(BulkEditPageStringKeys.ChooseNothingMatches),
            ["doc_kind"] = T(BulkEditPageStringKeys.ChooseDocKind),
            ["doc_search"] = T(BulkEditPageStringKeys.ChooseDocSearch),
            ["doc_none"] = T(BulkEditPageStringKeys.ChooseDocNone),
            ["doc_note"] = T(BulkEditPageStringKeys.ChooseDocNote),
            ["import_search"] = T(BulkEditImportStringKeys.Search),
            ["import_kind"] = T(BulkEditImportStringKeys.Filter),
            ["import_none"] = T(BulkEditImportStringKeys.None),
            ["import_note"] = T(BulkEditImportStringKeys.Note),
            ["import_history"] = T(BulkEditImportStringKeys.History),
            ["codes_label"] = T(BulkEditPageStringKeys.ChooseCodesLabel),
            ["codes_placeholder"] = T(BulkEditPageStringKeys.ChooseCodesPlaceholder),
            ["codes_add"] = T(BulkEditPageStringKeys.ChooseCodesAdd),
            ["filter_attributes"] = T(BulkEditPageStringKeys.ChooseFilterAttributes),
            ["filter_archived"] = T(BulkEditPageStringKeys.ChooseFilterArchived),
            ["filter_back"] = T(BulkEditPageStringKeys.ChooseFilterBack),
            ["add_all"] = T(BulkEditPageStringKeys.ChooseAddAll),
            ["to_edit"] = T(BulkEditPageStringKeys.ChooseToEdit),
            ["to_edit_empty"] = T(BulkEditPageStringKeys.ChooseToEditEmpty),
            ["bring_options"] = T(BulkEditPageStringKeys.ChooseBringOptions),
            ["bring_options_detail"] = T(BulkEditPageStringKeys.ChooseBringOptionsDetail),
            ["reading"] = T(BulkEditPageStringKeys.ChooseReading),
        };
    }

    /// <summary>Whether the running edition offers a document kind.</summary>
    /// <remarks>
    /// Import has its own card, so it is not offered among the documents.
    /// </remarks>
    private static bool Offered(BulkEditDocumentKind kind) => kind switch
    {
        BulkEditDocumentKind.ImportRecord => false,
        BulkEditDocumentKind.Transfer => EditionFeatures.Has(Feature.StockTransfers),
        BulkEditDocumentKind.Promotion => EditionFeatures.Has(Feature.Promotions),
        BulkEditDocumentKind.PriceList => EditionFeatures.Has(Feature.Pricing),
        _ => true,
    };

    private static ResourceKey DocumentKeyOf(BulkEditDocumentKind kind) => kind switch
    {
        BulkEditDocumentKind.GoodsReceived => BulkEditPageStringKeys.ChooseDocGoodsReceived,
        BulkEditDocumentKind.PurchaseOrder => BulkEditPageStringKeys.ChooseDocPurchaseOrder,
        BulkEditDocumentKind.PurchaseBill => BulkEditPageStringKeys.ChooseDocPurchaseBill,
        BulkEditDocumentKind.PurchaseReturn => BulkEditPageStringKeys.ChooseDocPurchaseReturn,
        BulkEditDocumentKind.StockCount => BulkEditPageStringKeys.ChooseDocStockCount,
        BulkEditDocumentKind.StockAdjustment => BulkEditPageStringKeys.ChooseDocStockAdjustment,
        BulkEditDocumentKind.Transfer => BulkEditPageStringKeys.ChooseDocTransfer,
        BulkEditDocumentKind.PriceList => BulkEditPageStringKeys.ChooseDocPriceList,
        _ => BulkEditPageStringKeys.ChooseDocPromotion,
    };

    private static ResourceKey WorklistKeyOf(BulkEditWorklist worklist) => worklist switch
    {
        BulkEditWorklist.Incomplete => BulkEditPageStringKeys.ChooseWorklistIncomplete,
        BulkEditWorklist.NoBarcode => BulkEditPageStringKeys.ChooseWorklistNoBarcode,
        BulkEditWorklist.NoCategory => BulkEditPageStringKeys.ChooseWorklistNoCategory,
        BulkEditWorklist.NotSoldIn90Days => BulkEditPageStringKeys.ChooseWorklistNotSold,
        BulkEditWorklist.LowStock => BulkEditPageStringKeys.ChooseWorklistLow,
        BulkEditWorklist.OutOfStock => BulkEditPageStringKeys.ChooseWorklistOut,
        BulkEditWorklist.Reorder => BulkEditPageStringKeys.ChooseWorklistReorder,
        _ => BulkEditPageStringKeys.ChooseWorklistExpiring,
    };

    private string T(ResourceKey key) => localiser.Text(key);

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
        => pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <remarks>Raised after the counters move.</remarks>
    public event EventHandler? SourcesChanged;

    public BulkEditStart Selected => selected;

    /// <summary>The library's partition the list reads under, by its caption.</summary>
    public BulkEditImportKindChoice? ImportKind
    {
        get => importKind;
        set
        {
            // Compared by reference: ImportKinds is rebuilt on every Resolve, so a choice from an
            // earlier build counts as a change even when its kinds are equal.
            if (value is null || ReferenceEquals(importKind, value))
                return;
            importKind = value;
            Notify(nameof(ImportKind));
            // Reads at once without the typing delay, since a kind is picked in one action.
            PendingImports = ReadImportsAsync();
        }
    }

    /// <summary>Whether the read of the library was refused — said plainly here.</summary>
    public bool ImportsDenied => importsNote.Length > 0;
    public string ImportsNote => importsNote;

    /// <summary>Whether anything is being read — refusing while true is what keeps
    /// a quick second click from adopting a half-resolved pile.</summary>
    public bool IsBusy => isBusy;

    public bool IsAllActive => selected == BulkEditStart.AllActive;
    public bool IsFilter => selected == BulkEditStart.Filter;
    public bool IsPicker => selected == BulkEditStart.Supplier;
    public bool IsDocument => selected == BulkEditStart.Document;
    public bool IsImport => selected == BulkEditStart.Import;
    public bool IsWorklist => selected == BulkEditStart.Worklist;
    public bool IsCodes => selected == BulkEditStart.Codes;
    public string CardTitle => Starts.FirstOrDefault(row => row.Start == selected)?.Title ?? string.Empty;

    /// <summary>What the chosen card expects, said once under it.</summary>
    public string CardLead => localiser.Text(selected switch
    {
        BulkEditStart.Filter => BulkEditPageStringKeys.ChooseLeadFilter,
        BulkEditStart.Supplier => BulkEditPageStringKeys.ChooseLeadSupplier,
        BulkEditStart.Document => BulkEditPageStringKeys.ChooseLeadDocument,
        BulkEditStart.Import => BulkEditImportStringKeys.Lead,
        BulkEditStart.Worklist => BulkEditPageStringKeys.ChooseLeadWorklist,
        BulkEditStart.Codes => BulkEditPageStringKeys.ChooseLeadCodes,
        _ => BulkEditPageStringKeys.ChooseAllNote,
    });

    public string PickSearch
    {
        get => pickSearch;
        set
        {
            var next = value ?? string.Empty;
            if (pickSearch == next)
                return;
            pickSearch = next;
            Notify(nameof(PickSearch));
            // Filtering is in memory over the supplier list already loaded, so it runs on every
            // change with no delay.
            FillPicks();
        }
    }

    public bool NoPicks => IsPicker && Picks.Count == 0 && !isBusy;

    public BulkEditDocumentKindChoice? DocumentKind
    {
        get => documentKind;
        set
        {
            // DocumentKind is a record-like choice compared by value, so picking the same kind
            // again does nothing.
            if (value is null || documentKind == value)
                return;
            documentKind = value;
            Notify(nameof(DocumentKind));
            PendingDocuments = ReadDocumentsAsync();
        }
    }

    /// <summary>The open kind's documents, by what the user just typed.</summary>
    /// <remarks>
    /// The keystrokes come quickly, so the page waits out a short pause and
    /// reads once, for the text it has when the pause ends.
    /// </remarks>
    public string DocumentSearch
    {
        get => documentSearch;
        set
        {
            var next = value ?? string.Empty;
            if (documentSearch == next)
                return;
            documentSearch = next;
            Notify(nameof(DocumentSearch));
            // The read is stored in PendingDocuments so a test can await the last keystroke;
            // earlier delayed reads are dropped by the generation check.
            PendingDocuments = ReadDocumentsAfterTypingAsync();
        }
    }

    public bool IsPicksCapped => picksCapped;
    public string PicksCapText => localiser.Text(BulkEditPageStringKeys.ChoosePicksCapped,
        Args(("count", formatter.Count(PickLimit))));
    public bool IsDocumentsCapped => documentsCapped;
    public string DocumentsCapText => localiser.Text(BulkEditPageStringKeys.ChooseDocumentsCapped,
        Args(("count", formatter.Count(DocumentLimit))));
    /// <summary>The open kind's imports, by what the user just typed.</summary>
    /// <remarks>
    /// Its own keystrokes and its own generation — a stroke in this box never
    /// outruns a stroke in the documents.
    /// </remarks>
    public string ImportSearch
    {
        get => importSearch;
        set
        {
            var next = value ?? string.Empty;
            if (importSearch == next)
                return;
            importSearch = next;
            Notify(nameof(ImportSearch));
            // The imports have their own generation counter, so typing here never cancels a
            // document read, and the other way round.
            PendingImports = ReadImportsAfterTypingAsync();
        }
    }

    public bool IsImportsCapped => importsCapped;

    /// <summary>Nothing to choose from, and not because the read was refused.</summary>
    public bool NoImports => IsImport && Imports.Count == 0 && !isBusy && !ImportsDenied;

    public int TickedImportProductCount => Imports.Where(row => row.IsTicked)
        .Sum(row => row.Choice.ProductCount);

    public bool HasTickedImports => Imports.Any(row => row.IsTicked);
    public string ImportAddText => localiser.Plural(
        BulkEditPageStringKeys.ChooseDocAdd,
        TickedImportProductCount,
        Args(("count", formatter.Count(TickedImportProductCount))));

    public bool NoDocuments => IsDocument && Documents.Count == 0 && !isBusy;

    /// <summary>What the ticked documents carry between them — a figure before
    /// the add, the same way the filter counts its products ahead of the pick.</summary>
    public int TickedProductCount => Documents.Where(row => row.IsTicked)
        .Sum(row => row.Choice.ProductCount);

    public bool HasTickedDocuments => Documents.Any(row => row.IsTicked);

    /// <summary>
    /// The count argument is passed, so this text chooses its plural form by the number and,
    /// like ImportAddText, shows the figure.
    /// </summary>
    public string DocumentAddText => localiser.Plural(
        BulkEditPageStringKeys.ChooseDocAdd,
        TickedProductCount,
        Args(("count", formatter.Count(TickedProductCount))));

    /// <summary>Codes — <see cref="ParseCodes"/> owns what counts as a break.</summary>
    public string CodesText
    {
        get => codesText;
        set
        {
            var next = value ?? string.Empty;
            if (codesText == next)
                return;
            codesText = next;
            Notify(nameof(CodesText));
            // HasCodes parses the text again each time it is read, so both the text and the flag
            // are raised together.
            Notify(nameof(HasCodes));
        }
    }

    public bool HasCodes => ParseCodes(codesText).Count > 0;

    /// <summary>What the last resolution did not recognise — said once, not on every card read.</summary>
    public string UnknownCodes => unknownCodes;
    public bool HasUnknownCodes => unknownCodes.Length > 0;

    /// <summary>Whether the filter panel was asked for by name.</summary>
    public bool FilterWasAsked { get; private set; }

    /// <summary>Whether archived products are eligible to be picked — off by default.</summary>
    public bool FilterArchived
    {
        get => filterArchived;
        set
        {
            if (filterArchived == value)
                return;
            filterArchived = value;
            Notify(nameof(FilterArchived));
            PendingFilter = RecountFilterAsync();
        }
    }

    /// <summary>Whether the products are loaded with their options.</summary>
    /// <remarks>
    /// Changing it re-reads every chip already held: those rows are as the page
    /// brought them.
    /// </remarks>
    public bool BringOptions
    {
        get => bringOptions;
        set
        {
            if (bringOptions == value)
                return;
            bringOptions = value;
            Notify(nameof(BringOptions));
            // Not awaited: the busy flag holds back a second open while every chip is resolved
            // again.
            _ = ResolveAgainAsync();
        }
    }

    /// <summary>
    /// Every product the picked sources name between them once — the figure the
    /// page opens on.
    /// </summary>
    public int TotalCount => totalCount;

    public bool HasSources => Sources.Count > 0;

    public bool IsEmpty => Sources.Count == 0;

    public string TotalText => localiser.Plural(
        BulkEditPageStringKeys.ChooseToEditCount,
        totalCount,
        Args(("count", formatter.Count(totalCount))));

    /// <summary>The first few names, for showing the pile rather than telling it.</summary>
    public IReadOnlyList<string> Names => names;
    public bool HasNames => names.Count > 0;
    public string FirstOfText => localiser.Plural(
        BulkEditPageStringKeys.ChooseFirstOf,
        totalCount,
        Args(("count", formatter.Count(totalCount))));

    public string AndMoreText
    {
        get
        {
            // With zero or too few names there is nothing more to say, so the text is empty and
            // HasMore is false.
            if (totalCount <= names.Count)
                return string.Empty;
            return localiser.Text(BulkEditPageStringKeys.ChooseAndMore,
                Args(("count", formatter.Count(totalCount - names.Count))));
        }
    }

    public bool HasMore => AndMoreText.Length > 0;

    /// <summary>The words on the open button, with the pile's count.</summary>
    public string OpenText => localiser.Plural(
        BulkEditPageStringKeys.ChooseOpen,
        totalCount,
        Args(("count", formatter.Count(totalCount))));

    /// <summary>
    /// Blocked while busy so that a click cannot open on a pile that is still being resolved.
    /// </summary>
    public bool CanOpen => totalCount > 0 && !isBusy;

    public int AllActiveCount => allActiveCount;
    /// <summary>
    /// The pile as a sentence, its sources' titles joined.
    /// </summary>
    public string Summary => string.Join(" + ", Sources.Select(source => source.Title));

    /// <summary>What the piles carry between them, each product once — the
    /// same union <see cref="RecountAsync"/> counts, held as the handoff.</summary>
    public IReadOnlyList<Guid> ProductUids()
    {
        // Keeps the order in which the sources were picked and, inside each, the source's own
        // order; a product held by two sources counts once, at its first place. For example,
        // sources [a,b] and [b,c] give [a,b,c], a count of 3.
        var seen = new HashSet<Guid>();
        var uids = new List<Guid>();
        foreach (var source in Sources)
        {
            foreach (var uid in source.ProductUids)
            {
                if (seen.Add(uid))
                    uids.Add(uid);
            }
        }
        return uids;
    }

    /// <summary>Counts the store and reads the pickers.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        SetBusy(true);
        try
        {
            // The bound is captured before the read off the UI thread, so the worker and the check
            // after it see the same set.
            var only = lockedMembers;
            var loaded = await Task.Run(() =>
            {
                if (only is not null)
                {
                    // One read serves every place a bounded model asks
                    // "what about this one".
                    var scoped = services.Sources.ReadFilterIndex().Scoped(only);
                    // A bounded model gets no pick lists and no all-active count, since only the
                    // filter is offered.
                    return (Lists: BulkEditChooserLists.Empty,
                        AllActive: 0,
                        Index: scoped,
                        Entries: BulkEditFilterEntries.From(scoped));
                }

                // Counting All active resolves the whole store without options, only to get the
                // figure on its card.
                var chooserLists = services.Lists();
                var allActive = services.Sources.Resolve(
                    new BulkEditSource(BulkEditSourceKind.AllActive),
                    bringOptions: false).ProductUids.Count;
                var index = services.Sources.ReadFilterIndex();
                return (Lists: chooserLists,
                    AllActive: allActive,
                    Index: index,
                    Entries: BulkEditFilterEntries.From(index));
            }, cancellationToken).ConfigureAwait(true);

            // If LockTo or Unlock ran while this read was in flight, the result belongs to another
            // bound and is thrown away; the reference is compared because each LockTo makes a new
            // set.
            if (!ReferenceEquals(only, lockedMembers))
                return;
            lists = loaded.Lists;
            allActiveCount = loaded.AllActive;
            filterIndex = loaded.Index;
            ReloadFilter(loaded.Entries);
            if (only is not null)
            {
                // A bounded model counts only the filter; documents, imports and worklists are
                // never read, because their cards are not offered.
                await RecountFilterAsync().ConfigureAwait(true);
                return;
            }

            FillPicks();
            foreach (var row in Starts.Where(each => each.Start == BulkEditStart.AllActive))
                row.Detail = localiser.Plural(BulkEditPageStringKeys.ChooseKindAllActiveDetail,
                    loaded.AllActive,
                    Args(("count", formatter.Count(loaded.AllActive))));
            Notify(nameof(Starts));
            Notify(nameof(AllActiveCount));

            await RecountFilterAsync().ConfigureAwait(true);

            // Documents load up front, capped, the same as the supplier
            // picker: the panel appears ready.
            await ReadDocumentsAsync(cancellationToken).ConfigureAwait(true);
            // Imports and worklists are read only when their card is already open, and otherwise
            // on first selection, because every worklist needs a full resolve of its own.
            if (IsImport)
                await ReadImportsAsync(cancellationToken).ConfigureAwait(true);
            if (IsWorklist)
                await ReadWorklistsAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    public void Select(BulkEditStart start)
    {
        if (selected == start)
            return;

        selected = start;
        foreach (var row in Starts)
            row.IsSelected = row.Start == start;
        // The search is cleared on the field, bypassing the setter, so FillPicks runs once here
        // and NotifyCards raises PickSearch.
        pickSearch = string.Empty;
        FillPicks();
        NotifyCards();
        // Worklists are read only once per model. The read is not awaited and not tracked, so a
        // second switch before it ends can start another read.
        if (start == BulkEditStart.Worklist && !worklistsLoaded)
            _ = ReadWorklistsAsync(CancellationToken.None);
        if (start == BulkEditStart.Import)
            PendingImports = ReadImportsAsync();
    }

    /// <summary>Shows the filter panel, which is where the user left it.</summary>
    public void ShowFilter()
    {
        FilterWasAsked = true;
        Notify(nameof(FilterWasAsked));
        Select(BulkEditStart.Filter);
    }

    public Task AddAllActiveAsync()
        => AddAsync(new BulkEditSource(BulkEditSourceKind.AllActive),
            T(BulkEditPageStringKeys.ChooseSourceAll));

    public Task PickAsync(BulkEditPickRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var source = new BulkEditSource(BulkEditSourceKind.Products, row.Uid);
        return AddAsync(source, localiser.Text(BulkEditPageStringKeys.ChooseSourceSupplier,
            Args(("name", row.Title))));
    }

    /// <summary>Adds the ticked documents, one source each: every document becomes
    /// a source of its own, composing with the rest, and each remove takes only
    /// that document's rows.</summary>
    public async Task AddTickedDocumentsAsync()
    {
        // The ticked rows are copied first, because each await lets a document read replace the
        // Documents list in the middle of the loop.
        var ticked = Documents.Where(row => row.IsTicked).ToArray();
        foreach (var row in ticked)
        {
            // Added one at a time, in order, each with its own recount, so every document gets its
            // own chip and a document added again replaces its chip.
            await AddAsync(
                new BulkEditSource(BulkEditSourceKind.Document,
                    Uid: row.Choice.Uid,
                    DocumentKind: row.Kind),
                localiser.Text(BulkEditPageStringKeys.ChooseSourceDocument,
                    Args(("number", row.Number), ("party", row.Party))))
                .ConfigureAwait(true);
            row.IsTicked = false;
        }
        NotifyDocuments();
    }

    public async Task AddTickedImportsAsync()
    {
        var ticked = Imports.Where(row => row.IsTicked).ToArray();
        foreach (var row in ticked)
        {
            // An import is added as a document of the Import kind, so SameSource treats it the
            // same way as a document with that id.
            await AddAsync(
                new BulkEditSource(BulkEditSourceKind.Document,
                    Uid: row.Choice.Uid,
                    DocumentKind: BulkEditDocumentKind.ImportRecord),
                localiser.Text(BulkEditImportStringKeys.Source,
                    Args(("number", row.Number))))
                .ConfigureAwait(true);
            row.IsTicked = false;
        }
        NotifyImports();
    }

    public Task AddWorklistAsync(BulkEditWorklistRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return AddAsync(new BulkEditSource(BulkEditSourceKind.Worklist, Worklist: row.Worklist),
            localiser.Text(BulkEditPageStringKeys.ChooseSourceWorklist, Args(("name", row.Title))));
    }

    public async Task AddCodesAsync()
    {
        // Codes are read from the text at the time of the add; the box is cleared after the add,
        // even when some codes were not recognised.
        var codes = ParseCodes(codesText);
        if (codes.Count == 0)
            return;
        var result = await AddAsync(new BulkEditSource(BulkEditSourceKind.Codes, Codes: codes),
            localiser.Text(BulkEditPageStringKeys.ChooseSourceCodes)).ConfigureAwait(true);
        // At most ten unknown codes are listed by name, while the count still covers all of them;
        // for 14 unknown codes the count says 14 and ten are named. A null result (the add
        // returned nothing) clears the message.
        unknownCodes = result?.UnknownCodes is { Count: > 0 } unknown
            ? localiser.Plural(BulkEditPageStringKeys.ChooseCodesUnknown, unknown.Count,
                Args(("count", formatter.Count(unknown.Count)), ("codes", string.Join(", ", unknown.Take(10)))))
            : string.Empty;
        codesText = string.Empty;
        Notify(nameof(CodesText));
        Notify(nameof(HasCodes));
        Notify(nameof(UnknownCodes));
        Notify(nameof(HasUnknownCodes));
    }

    /// <summary>
    /// Adds an intent's sources to the pile, each under the name it is known
    /// by on this surface.
    /// </summary>
    /// <remarks>
    /// Composing rather than resetting: something already on the page keeps
    /// its place, and a source the intent brought that is already there
    /// replaces its chip.
    /// </remarks>
    public async Task TakeAsync(BulkEditIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Sources are added one after another, in the intent's order, so the chips and the order
        // of products follow the intent.
        foreach (var source in intent.Sources)
        {
            // An import is named by what the library calls it, not by the
            // number its label carried.
            var title = await NameSourceAsync(source).ConfigureAwait(true);
            await AddAsync(source, title).ConfigureAwait(true);
        }
    }

    /// <summary>The sentence a pile is known by on this surface, resolving an
    /// import by its <b>stored name</b>.</summary>
    /// <remarks>
    /// An id the library cannot find keeps the kind's name — better than a blank.
    /// </remarks>
    internal async Task<string> NameSourceAsync(BulkEditSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only an import document with an id is looked up in the library; every other source is
        // named from its kind alone.
        if (source.Kind == BulkEditSourceKind.Document
            && source.DocumentKind == BulkEditDocumentKind.ImportRecord
            && source.Uid is { } id)
        {
            return await ImportTitleAsync(id).ConfigureAwait(true);
        }
        return TitleOf(source);
    }

    /// <summary>What the library says an import is called — or the kind
    /// name when it cannot say, which is still truer than a number.</summary>
    private async Task<string> ImportTitleAsync(Guid record)
    {
        // Bounded like every other lookup here: an id the library does not
        // hold in its first pages keeps the kind's name.
        ImportRecordSummary? found = null;
        // Reads pages of ImportPage (200) until the id is found, the library runs out, or
        // ImportLookupLimit (1000) is reached, so at most five pages. An id further back keeps the
        // kind's name.
        if (services.ListImports is { } list)
        {
            var skip = 0;
            while (found is null && skip < ImportLookupLimit)
            {
                var from = skip;
                // The page start is copied into a local so the lambda captures the value of this
                // pass, not the loop variable that changes.
                var page = (await Task.Run(() =>
                    list(new ImportRecordsRequest(from, ImportPage), CancellationToken.None))
                    .ConfigureAwait(true)).Page;
                if (page is null || page.Records.Count == 0)
                    break;
                found = page.Records.FirstOrDefault(each => each.Uid == record);
                // Stops once the pages read reach the total the library reports, so a short
                // library costs one read.
                if (skip + page.Records.Count >= page.Total)
                    break;
                skip += ImportPage;
            }
        }
        return found is null
            ? T(BulkEditImportStringKeys.Kind)
            : localiser.Text(BulkEditImportStringKeys.Source, Args(("number", found.Number)));
    }

    public void Remove(BulkEditChosenSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Not awaited: the recount runs on, and its generation check keeps a later recount's names
        // from being overwritten by an older one.
        if (Sources.Remove(source))
            RecountAsync();
    }

    public void Clear()
    {
        Sources.Clear();
        _ = RecountAsync();
    }

    /// <summary>Resolves language again and recounts the filter — for a reopen.</summary>
    public void Refresh()
    {
        Resolve();
        NotifyCards();
        // An empty property name tells listeners that every property changed, so all words bound
        // from the language are read again.
        Notify(string.Empty);
        PendingFilter = RecountFilterAsync();
    }

    private void FillPicks()
    {
        // Words are split on spaces and each must match by itself; an empty search matches every
        // supplier.
        var tokens = pickSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IReadOnlyList<BulkEditChooserItem> source = selected switch
        {
            BulkEditStart.Supplier => lists.Suppliers,
            _ => Array.Empty<BulkEditChooserItem>(),
        };

        var matched = new List<BulkEditPickRow>();
        var targeted = false;
        foreach (var each in source)
        {
            if (tokens.Length > 0 && !Matches(each, tokens))
                continue;
            // One match past PickLimit (300) is enough to know the list is capped; the loop stops
            // there, without counting the rest.
            if (matched.Count >= PickLimit)
            {
                targeted = true;
                break;
            }
            matched.Add(new BulkEditPickRow(each.Uid, each.Title, each.Detail));
        }
        Picks.ReplaceAll(matched);
        if (picksCapped != targeted)
        {
            picksCapped = targeted;
            Notify(nameof(IsPicksCapped));
        }
        Notify(nameof(NoPicks));
    }

    /// <summary>Every word typed has to begin some chunk of the item's name, or
    /// be forgiven as a typo of one.</summary>
    private static bool Matches(BulkEditChooserItem item, string[] tokens)
    {
        // Title and detail are split on the same separators, so a word can match the start of any
        // part, for example "Fresh" in "Dairy › Fresh".
        var chunks = (item.Title + " " + item.Detail).Split([' ', '›', '·', ':', '-'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            var hit = false;
            foreach (var chunk in chunks)
            {
                if (chunk.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                    || WordTypoMatch.Forgives(token, chunk))
                {
                    hit = true;
                    break;
                }
            }
            if (!hit)
                return false;
        }
        return true;
    }

    /// <summary>Waits out the typing, then reads — a stroke that arrives inside
    /// the window begins its own and abandons this one.</summary>
    private async Task ReadDocumentsAfterTypingAsync()
    {
        // Each stroke takes a new generation; only the stroke still newest when its delay ends
        // reads. ReadDocumentsAsync moves the generation again, which also drops older reads that
        // are still in flight.
        var mine = Interlocked.Increment(ref documentGeneration);
        await Task.Delay(DocumentDebounce).ConfigureAwait(true);
        if (mine == Volatile.Read(ref documentGeneration))
            await ReadDocumentsAsync().ConfigureAwait(true);
    }

    private async Task ReadDocumentsAsync(CancellationToken cancellationToken = default)
    {
        var kind = documentKind;
        if (kind is null)
            return;
        // Kind and search are captured here; a read that comes back after a newer one started is
        // thrown away rather than shown.
        var mine = Interlocked.Increment(ref documentGeneration);
        var search = documentSearch;
        var choices = await Task.Run(
            () => services.Sources.RecentDocuments(kind.Kind,
                string.IsNullOrWhiteSpace(search) ? null : search,
                DocumentLimit),
            cancellationToken).ConfigureAwait(true);
        if (mine != Volatile.Read(ref documentGeneration))
            return;

        // Handlers are taken off the old rows before they are replaced, so a row that has left the
        // list can no longer raise its notices.
        foreach (var row in Documents)
            row.Ticked -= OnTicked;
        var rows = new List<BulkEditDocumentRow>();
        foreach (var choice in choices)
        {
            var detail = localiser.Text(BulkEditPageStringKeys.ChooseDocRow,
                Args(("count", formatter.Count(choice.ProductCount)), ("date", formatter.DateOf(choice.At))));
            var row = new BulkEditDocumentRow(choice, kind.Kind, detail,
                localiser.Text(BulkEditPageStringKeys.ChooseDocTick, Args(("document", choice.Number))));
            row.Ticked += OnTicked;
            rows.Add(row);
        }
        Documents.ReplaceAll(rows);
        // A full page of DocumentLimit (30) counts as capped, even if exactly 30 exist, because
        // the read cannot tell the difference.
        var capped = choices.Count >= DocumentLimit;
        if (documentsCapped != capped)
        {
            documentsCapped = capped;
            Notify(nameof(IsDocumentsCapped));
        }
        NotifyDocuments();
    }

    private void OnTicked(object? sender, EventArgs e) => NotifyDocuments();

    private async Task ReadImportsAfterTypingAsync()
    {
        var mine = Interlocked.Increment(ref importGeneration);
        await Task.Delay(DocumentDebounce).ConfigureAwait(true);
        if (mine == Volatile.Read(ref importGeneration))
            await ReadImportsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the library's first page, narrowed by the chosen kind and the
    /// typed text. A refused read is said in the panel rather than read as an
    /// empty library.
    /// </summary>
    private async Task ReadImportsAsync(CancellationToken cancellationToken = default)
    {
        var mine = Interlocked.Increment(ref importGeneration);
        var search = importSearch.Trim();
        // An empty kinds list means every kind, the same as the "all" choice.
        var kinds = importKind?.Kinds
            ?? Array.Empty<ImportRecordKind>();
        var (rows, note, total) = await Task.Run(async () =>
        {
            if (services.ListImports is not { } list)
                return ((IReadOnlyList<BulkEditDocumentChoice>)Array.Empty<BulkEditDocumentChoice>(), string.Empty, 0);
            // Only the first page is read; the kind and the typed text filter that page in memory,
            // so a record beyond ImportPage can never appear here.
            var call = await list(new ImportRecordsRequest(0, ImportPage), cancellationToken)
                .ConfigureAwait(false);
            // Denied and locked are said; any other failure carries no page,
            // so the panel shows none of it.
            var page = call.Verdict == GuardVerdict.Executed ? call.Page : null;
            var said = call.Verdict switch
            {
                GuardVerdict.PermissionDenied => localiser.Text(BulkEditImportStringKeys.Denied),
                GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
                _ => string.Empty,
            };
            if (page is null)
                return ((IReadOnlyList<BulkEditDocumentChoice>)Array.Empty<BulkEditDocumentChoice>(), said, 0);
            var chosen = page.Records
                .Where(each => kinds.Count == 0 || kinds.Contains(each.Kind))
                .Where(each => search.Length == 0
                    || each.Number.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || each.SourceLabel.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(DocumentLimit)
                .Select(each => new BulkEditDocumentChoice(each.Uid, each.Number,
                    // A bulk-create record reads by its kind rather than the
                    // system's label.
                    ImportRecordSources.IsBulkCreate(each.SourceLabel)
                        ? localiser.Text(ImportHistoryStringKeys.KindBulkCreate)
                        : each.SourceLabel,
                    each.At, each.Added))
                .ToList();
            return ((IReadOnlyList<BulkEditDocumentChoice>)chosen, said, page.Total);
        }, cancellationToken).ConfigureAwait(true);
        // Words are built on the worker, so the note is set only after the generation check, and a
        // result that has been overtaken changes nothing.
        if (mine != Volatile.Read(ref importGeneration))
            return;

        if (!string.Equals(importsNote, note, StringComparison.Ordinal))
        {
            importsNote = note;
            Notify(nameof(ImportsDenied));
            Notify(nameof(ImportsNote));
        }
        foreach (var row in Imports)
            row.Ticked -= OnImportTicked;
        var rendered = new List<BulkEditDocumentRow>();
        foreach (var choice in rows)
        {
            var detail = localiser.Text(BulkEditImportStringKeys.Row,
                Args(("date", formatter.DateOf(choice.At))));
            var row = new BulkEditDocumentRow(choice, BulkEditDocumentKind.ImportRecord, detail,
                localiser.Text(BulkEditPageStringKeys.ChooseDocTick,
                    Args(("document", choice.Number))));
            row.Ticked += OnImportTicked;
            rendered.Add(row);
        }
        Imports.ReplaceAll(rendered);
        // Capped when the list filled, or when the library holds more than
        // the one page that was read.
        var capped = rows.Count >= DocumentLimit
            || total > ImportPage;
        if (importsCapped != capped)
        {
            importsCapped = capped;
            Notify(nameof(IsImportsCapped));
        }
        NotifyImports();
    }

    private void OnImportTicked(object? sender, EventArgs e) => NotifyImports();

    private void NotifyImports()
    {
        Notify(nameof(NoImports));
        Notify(nameof(TickedImportProductCount));
        Notify(nameof(HasTickedImports));
        Notify(nameof(ImportAddText));
    }

    private void NotifyDocuments()
    {
        Notify(nameof(NoDocuments));
        Notify(nameof(TickedProductCount));
        Notify(nameof(HasTickedDocuments));
        Notify(nameof(DocumentAddText));
    }

    private async Task ReadWorklistsAsync(CancellationToken cancellationToken)
    {
        var every = Enum.GetValues<BulkEditWorklist>();
        // One full resolve runs for each worklist, one after another on a worker, only to get the
        // counts.
        var counts = await Task.Run(() => every
            .Select(list => services.Sources.Resolve(new BulkEditSource(BulkEditSourceKind.Worklist, Worklist: list),
                bringOptions: false).ProductUids.Count)
            .ToArray(), cancellationToken).ConfigureAwait(true);
        Worklists.Clear();
        for (var at = 0; at < every.Length; at++)
        {
            Worklists.Add(new BulkEditWorklistRow(every[at], T(WorklistKeyOf(every[at])),
                localiser.Plural(BulkEditPageStringKeys.ChooseWorklistCount, counts[at],
                    Args(("count", formatter.Count(counts[at]))))));
        }
        worklistsLoaded = true;
    }

    private void NotifyCards()
    {
        Notify(nameof(IsAllActive));
        Notify(nameof(IsFilter));
        Notify(nameof(IsPicker));
        Notify(nameof(IsDocument));
        Notify(nameof(IsImport));
        Notify(nameof(NoImports));
        Notify(nameof(IsWorklist));
        Notify(nameof(IsCodes));
        Notify(nameof(CardTitle));
        Notify(nameof(CardLead));
        Notify(nameof(PickSearch));
        Notify(nameof(NoPicks));
        Notify(nameof(NoDocuments));
    }

    /// <summary>Resolves a source and puts its chip on the pile, replacing the
    /// same source already there; returns what the source resolved to.</summary>
    private async Task<BulkEditSourceResult?> AddAsync(BulkEditSource source, string title)
    {
        // Busy stays on through the resolve and the recount, so CanOpen stays false until the new
        // total is known.
        SetBusy(true);
        try
        {
            // The toggle is read here, on the page's own thread.
            var bring = bringOptions;
            // The resolver enumerates the whole store when the source is All active,
            // so it never runs on the UI thread.
            var result = Restrict(await Task.Run(() => services.Sources.Resolve(source, bring)).ConfigureAwait(true));
            // A chip for the same source is removed and the new one goes to the end, so adding a
            // source again moves it to the last place.
            var existing = Sources.FirstOrDefault(each => SameSource(each.Source, source));
            if (existing is not null)
                Sources.Remove(existing);

            Sources.Add(Chip(source, title, result.ProductUids));
            await RecountAsync().ConfigureAwait(true);
            return result;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private static bool SameSource(BulkEditSource left, BulkEditSource right)
    {
        if (left.Kind != right.Kind)
            return false;
        if (left.Kind == BulkEditSourceKind.Filter)
            return SameFilter(left.Selection, right.Selection);

        // Depends on the order of the enum: the kinds between Filter and Worklist, and All active,
        // are compared by their id, kind and list. Codes and any later kind never match, so each
        // set of codes adds a new chip.
        if (left.Kind is BulkEditSourceKind.AllActive or (> BulkEditSourceKind.Filter and <= BulkEditSourceKind.Worklist))
        {
            return left.Uid == right.Uid
                   && left.DocumentKind == right.DocumentKind
                   && left.Worklist == right.Worklist;
        }

        return false;
    }

    /// <summary>Re-resolves every committed source — for when the resolution
    /// changes independently of the pile, which is exactly
    /// <see cref="BringOptions"/> today.</summary>
    private async Task ResolveAgainAsync()
    {
        if (Sources.Count == 0)
            return;
        SetBusy(true);
        try
        {
            var bring = bringOptions;
            // Every chip is resolved before the list is replaced, so the pile never shows a mix of
            // old and new rows; titles and order stay as they were.
            var existing = Sources.ToArray();
            var again = new List<BulkEditChosenSource>();
            foreach (var source in existing)
            {
                var each = source.Source;
                var resolved = Restrict(await Task.Run(
                    () => services.Sources.Resolve(each, bring)).ConfigureAwait(true));
                again.Add(Chip(each, source.Title, resolved.ProductUids));
            }
            Sources.Clear();
            foreach (var chip in again)
                Sources.Add(chip);
            await RecountAsync().ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RecountAsync()
    {
        // The count is set at once, while the names are loaded off the UI thread and kept only if
        // no later recount has started.
        var mine = Interlocked.Increment(ref generation);
        var ids = ProductUids();
        totalCount = ids.Count;

        var first = ids.Take(NamesShown).ToArray();
        // With nothing picked, no names are read and the list empties.
        var loaded = first.Length == 0
            ? Array.Empty<string>()
            : await Task.Run(() => services.NamesOf(first)).ConfigureAwait(true);
        // An older recount still raises its notices; only the names are held back, so the newest
        // names stay in place.
        if (mine == Volatile.Read(ref generation))
            names = loaded;

        Notify(nameof(HasSources));
        Notify(nameof(IsEmpty));
        Notify(nameof(TotalCount));
        Notify(nameof(TotalText));
        Notify(nameof(Names));
        Notify(nameof(HasNames));
        Notify(nameof(FirstOfText));
        Notify(nameof(AndMoreText));
        Notify(nameof(HasMore));
        Notify(nameof(OpenText));
        Notify(nameof(CanOpen));
        Notify(nameof(Summary));
        SourcesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The words a source is known by when it arrives without a title,
    /// each kind keeping its own words (a worklist names itself by which list).</summary>
    private string TitleOf(BulkEditSource source) => source.Kind switch
    {
        BulkEditSourceKind.AllActive => T(BulkEditPageStringKeys.ChooseSourceAll),
        BulkEditSourceKind.Filter => T(BulkEditPageStringKeys.ChooseSourceFilter),
        BulkEditSourceKind.Worklist => localiser.Text(BulkEditPageStringKeys.ChooseSourceWorklist,
            Args(("name", T(WorklistKeyOf(source.Worklist ?? BulkEditWorklist.Incomplete))))),
        BulkEditSourceKind.Codes => T(BulkEditPageStringKeys.ChooseSourceCodes),
        BulkEditSourceKind.Document => localiser.Text(BulkEditPageStringKeys.ChooseSourceDocument,
            Args(("number", DocumentTitleOf(source.DocumentKind)), ("party", string.Empty))).Trim(' ', '·'),
        _ => T(BulkEditPageStringKeys.ChooseSourceProducts),
    };

    private string DocumentTitleOf(BulkEditDocumentKind? kind)
        => kind is null ? T(BulkEditPageStringKeys.ChooseKindDocument) : T(DocumentKeyOf(kind.Value));

    private static IReadOnlyList<string> ParseCodes(string text)
    {
        var codes = new List<string>();
        // Codes are split on new lines, tabs, commas and semicolons, and duplicates are dropped
        // ignoring case; "A1, a1;B2" gives [A1, B2]. Spaces are not breaks, so "A1 B2" stays one
        // code.
        codes.AddRange(text.Split(['\r', '\n', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return codes;
    }

    private BulkEditChosenSource Chip(BulkEditSource source, string title, IReadOnlyList<Guid> uids)
        => new(source, title, uids)
        {
            RemoveName = localiser.Text(BulkEditPageStringKeys.ChooseRemove,
                Args(("source", title))),
            CountText = formatter.Count(uids.Count),
        };

    private void SetBusy(bool busy)
    {
        // Only the flag is guarded; the notices are raised outside the lock, and only when the
        // value really changed.
        lock (refreshGate)
        {
            if (isBusy == busy)
                return;
            isBusy = busy;
        }

        Notify(nameof(IsBusy));
        Notify(nameof(CanOpen));
        Notify(nameof(CanAddFilter));
        Notify(nameof(CanAddOther));
        Notify(nameof(NoPicks));
        Notify(nameof(NoDocuments));
    }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
