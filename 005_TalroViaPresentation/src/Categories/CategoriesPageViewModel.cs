/*
 * Runs the categories page: it loads the category tree and the brand list through guarded
 * catalogue operations, keeps them as a flat node list and a brand row list, and Rebuild turns
 * those into the bound row collections according to the committed search, the collapsed roots and
 * the archived toggle. Editors open by setting a flag and then raising an event the view uses to
 * move focus. Writes go through Run, which turns any exception into a null outcome, and each
 * successful write reloads everything through LoadAsync. Archiving a category that still holds
 * products opens a move step, which moves the products and then archives again. IsBusy blocks
 * overlapping saves, and Dispose cancels the token every operation receives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Categories;

/// <summary>
/// Inventory → Categories: the category tree and the brand register, with the category editor,
/// the brand editor and the move-then-archive step. Reads and writes go through the catalogue's
/// guarded operations; the model decides nothing the operations don't.
/// </summary>
public sealed class CategoriesPageViewModel : LocalisedViewModel, IKeyboardScreen, IDisposable
{
    /// <summary>One choice in the parent and move-to pickers; null Uid means "no category".</summary>
    public sealed record CategoryChoice(Guid? Uid, string Name)
    {
        /// <summary>
        /// Returning the name means a control that shows the item as plain text shows the
        /// category's name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Page size sent with every brand list request. LoadAsync only ever asks for this one page.
    /// </summary>
    private const int BrandPageSize = 200;

    private readonly ViewCategoryTreeOperation categoryTree;
    private readonly ViewBrandListOperation brandList;
    private readonly SaveCategoryOperation saveCategory;
    private readonly ArchiveCategoryOperation archiveCategory;
    private readonly SaveBrandOperation saveBrand;
    private readonly ArchiveBrandOperation archiveBrand;
    private readonly MoveProductsToCategoryOperation moveProducts;
    private readonly ICategoriesPageSources sources;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    /// <summary>
    /// Read on every use, so a change of signed-in user is seen at once. When it returns null,
    /// loading and most actions return without doing anything.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Returns whether the products page was opened; OpenEditedCategoryProducts closes the editor
    /// only when it returns true.
    /// </summary>
    private readonly Func<ProductsIntent, bool> openProducts;
    /// <summary>
    /// Optional. When it is absent, or its read gives nothing, the terminal is treated as
    /// originating writes.
    /// </summary>
    private readonly IWriteOwnershipQuery? writeOwnership;
    /// <summary>
    /// Its token goes to every operation, and Dispose cancels it. Cancellations it caused are
    /// swallowed instead of being reported.
    /// </summary>
    private readonly CancellationTokenSource life = new();

    /// <summary>
    /// Roots the user has collapsed. A root that is not in this set shows expanded, so a newly
    /// loaded root starts open.
    /// </summary>
    private readonly HashSet<Guid> collapsed = new();
    /// <summary>
    /// Every node of the last loaded tree, archived ones included, flattened so that a parent comes
    /// before its children. A successful load replaces it.
    /// </summary>
    private List<CategoryTreeNode> nodes = new();
    private List<BrandRow> brandRows = new();
    private bool showArchived;
    /// <summary>
    /// Starts true so CanManage is not held back before the first load. LoadAsync then sets it from
    /// the write ownership standing.
    /// </summary>
    private bool originates = true;
    /// <summary>
    /// The trimmed text that SearchAsync last committed. SearchText follows typing; this is what
    /// Rebuild and the brand request actually use.
    /// </summary>
    private string committedSearch = string.Empty;

    /// <summary>
    /// Guid.Empty while the editor holds a new category; IsNewCategory reads this.
    /// </summary>
    private Guid editedUid;
    /// <summary>
    /// The category the move dialog is for. It is kept after the editor closes, because the dialog
    /// outlives the editor.
    /// </summary>
    private Guid archivingUid;
    /// <summary>
    /// Guid.Empty while the brand editor holds a new brand.
    /// </summary>
    private Guid editedBrandUid;
    private bool isEditorOpen;
    private bool isArchiveOpen;
    private bool isBrandOpen;
    private bool isBusy;
    private string searchText = string.Empty;
    private string editName = string.Empty;
    private CategoryChoice? editParent;
    private int editOrder;
    private bool editTracksExpiry;
    private ExpiryActionOption? editExpiryAction;
    private string editorError = string.Empty;
    private CategoryChoice? moveTarget;
    private string archiveError = string.Empty;
    private string brandError = string.Empty;

    public CategoriesPageViewModel(
        ViewCategoryTreeOperation categoryTree,
        ViewBrandListOperation brandList,
        SaveCategoryOperation saveCategory,
        ArchiveCategoryOperation archiveCategory,
        SaveBrandOperation saveBrand,
        ArchiveBrandOperation archiveBrand,
        MoveProductsToCategoryOperation moveProducts,
        ICategoriesPageSources sources,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        Func<UserActor?> actor,
        Func<ProductsIntent, bool> openProducts,
        IWriteOwnershipQuery? writeOwnership = null)
    {
        ArgumentNullException.ThrowIfNull(categoryTree);
        ArgumentNullException.ThrowIfNull(brandList);
        ArgumentNullException.ThrowIfNull(saveCategory);
        ArgumentNullException.ThrowIfNull(archiveCategory);
        ArgumentNullException.ThrowIfNull(saveBrand);
        ArgumentNullException.ThrowIfNull(archiveBrand);
        ArgumentNullException.ThrowIfNull(moveProducts);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(openProducts);
        this.categoryTree = categoryTree;
        this.brandList = brandList;
        this.saveCategory = saveCategory;
        this.archiveCategory = archiveCategory;
        this.saveBrand = saveBrand;
        this.archiveBrand = archiveBrand;
        this.moveProducts = moveProducts;
        this.sources = sources;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.openProducts = openProducts;
        this.writeOwnership = writeOwnership;
        BrandNameField = new InputField(InputRules.For(InputKind.Name), localiser, true, null);
        // The four page commands the view's OnKeyDown tests key presses against, and the source of
        // the shortcut labels.
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PageNew,
            SalesCommand.PageSave, SalesCommand.PageSaveAndAdd);
        // The question is handed CloseEditor. RequestCloseEditor then asks it with an empty
        // action.
        LeaveQuestion = new DraftLeaveQuestion(localiser, CloseEditor);
        // Run here so that Strings, Words, ExpiryActions and the rows exist before any binding
        // reads them.
        Resolve();
    }

    /// <summary>
    /// The view moves focus in response to these four events. Each is raised after the matching
    /// open flag is already set.
    /// </summary>
    public event EventHandler? EditorOpened;
    public event EventHandler? BrandOpened;
    public event EventHandler? ArchiveOpened;
    public event EventHandler? FindFocusRequested;

    public PageKeys PageKeys { get; }

    /// <summary>Asked before Escape closes the category editor over a typed name.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The page's words by label name (<see cref="CategoriesPageStringKeys.Labels"/>).</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public ObservableCollection<CategoryRowViewModel> Categories { get; } = new();
    public ObservableCollection<BrandRowViewModel> Brands { get; } = new();
    public ObservableCollection<CategoryChoice> ParentChoices { get; } = new();
    public ObservableCollection<CategoryChoice> MoveTargets { get; } = new();
    public IReadOnlyList<ExpiryActionOption> ExpiryActions { get; private set; } = [];

    /// <summary>The optional TAX column shows only while the business charges tax.</summary>
    public bool ShowsTaxRate => sources.TaxRates.ChargesTax;

    /// <summary>Editing needs the product-edit permission and this terminal applying writes.</summary>
    public bool CanManage => originates && (actor()?.Permissions.Has(Permissions.ProductEdit) ?? false);

    /// <summary>
    /// Follows the committed search, not the text being typed. SearchAsync notifies it by hand
    /// because committedSearch has no setter of its own.
    /// </summary>
    public bool IsSearching => committedSearch.Length > 0;
    public bool IsEmpty => Categories.Count == 0 && Brands.Count == 0;

    /// <summary>
    /// Set by LoadAsync, Run and MoveAndArchiveAsync. The save and move methods return early while
    /// it is true.
    /// </summary>
    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }

    /// <summary>
    /// Setting it only stores the text; nothing is searched until SearchAsync commits it.
    /// </summary>
    public string SearchText { get => searchText; set => Set(ref searchText, value ?? string.Empty); }

    public bool IsEditorOpen { get => isEditorOpen; private set => Set(ref isEditorOpen, value); }
    public bool IsArchiveOpen { get => isArchiveOpen; private set => Set(ref isArchiveOpen, value); }
    public bool IsBrandOpen { get => isBrandOpen; private set => Set(ref isBrandOpen, value); }
    /// <summary>
    /// Derived from editedUid, so OpenEditor notifies it by hand; Set never sees it change.
    /// </summary>
    public bool IsNewCategory => editedUid == Guid.Empty;
    public bool IsNewBrand => editedBrandUid == Guid.Empty;

    /// <summary>
    /// Notified only in OpenEditor, so a bound title keeps the name the editor opened with, not the
    /// name being typed.
    /// </summary>
    public string EditorTitle => IsNewCategory ? Text(CategoriesPageStringKeys.EditorNewTitle) : editName;
    public string EditName { get => editName; set => Set(ref editName, value ?? string.Empty); }
    public CategoryChoice? EditParent { get => editParent; set => Set(ref editParent, value); }
    /// <summary>
    /// Clamped at zero: DecreaseOrder at 0 gives Math.Max(0, -1) = 0. EditOrderText is notified on
    /// every set, even when Set finds no change.
    /// </summary>
    public int EditOrder { get => editOrder; set { Set(ref editOrder, Math.Max(0, value)); Notify(nameof(EditOrderText)); } }
    public string EditOrderText => editOrder.ToString(CultureInfo.CurrentCulture);
    public bool EditTracksExpiry { get => editTracksExpiry; set => Set(ref editTracksExpiry, value); }
    public ExpiryActionOption? EditExpiryAction { get => editExpiryAction; set => Set(ref editExpiryAction, value); }
    public string EditorError { get => editorError; private set => Set(ref editorError, value); }
    /// <summary>
    /// Set only when the editor opens, and left empty for a new category.
    /// </summary>
    public string EditorProductsText { get; private set; } = string.Empty;

    public string ArchiveCategoryName { get; private set; } = string.Empty;
    public CategoryChoice? MoveTarget { get => moveTarget; set => Set(ref moveTarget, value); }
    public string ArchiveError { get => archiveError; private set => Set(ref archiveError, value); }

    public string BrandTitle => IsNewBrand ? Text(CategoriesPageStringKeys.BrandNewTitle) : Text(CategoriesPageStringKeys.BrandEditTitle);
    public string BrandFormTitle => BrandTitle;
    public InputField BrandNameField { get; }
    public string BrandName { get => BrandNameField.Text; set => BrandNameField.Text = value ?? string.Empty; }
    /// <summary>
    /// HasBrandError is notified on every set, since it is derived from this value.
    /// </summary>
    public string BrandError { get => brandError; private set { Set(ref brandError, value); Notify(nameof(HasBrandError)); } }
    public bool HasBrandError => brandError.Length > 0;
    /// <summary>
    /// Only a saved brand can be archived, and only by someone who can manage.
    /// </summary>
    public bool CanArchiveBrand => !IsNewBrand && CanManage;
    public bool CanSaveAnotherBrand => IsNewBrand;
    public string SaveShortcut => PageKeys.Label(SalesCommand.PageSave);
    public string SaveAnotherShortcut => PageKeys.Label(SalesCommand.PageSaveAndAdd);
    /// <summary>
    /// Always the Escape chord; unlike the save labels, it does not come from PageKeys.
    /// </summary>
    public string CancelShortcut => TalroVia.Presentation.Sales.SalesText.Chord(localiser, ShortcutChord.Of(ShortcutKey.Escape));
    public string MoveConfirmText { get; private set; } = string.Empty;

    /// <summary>The editor panels' words.</summary>
    public CategoriesPageStrings Strings { get; private set; } = null!;

    /// <summary>
    /// Rebuilds every language-dependent text; the constructor also calls it. The first expiry
    /// option has a null action and means not set, and OpenEditor falls back to it. Rebuild at the
    /// end redraws the rows, whose counts, pills and twisty names come from the localiser.
    /// </summary>
    protected override void Resolve()
    {
        Strings = new CategoriesPageStrings(localiser);
        MoveConfirmText = Text(CategoriesPageStringKeys.MoveConfirm);
        // Keyed by the label names in CategoriesPageStringKeys.Labels, each mapped to its text in
        // the current language.
        Words = CategoriesPageStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        ExpiryActions =
        [
            new ExpiryActionOption(null, Text(CategoriesPageStringKeys.ActionNotSet)),
            new ExpiryActionOption(ExpiryAction.Block, Text(CategoriesPageStringKeys.ActionBlock)),
            new ExpiryActionOption(ExpiryAction.WarnAndAllow, Text(CategoriesPageStringKeys.ActionWarn)),
            new ExpiryActionOption(ExpiryAction.Allow, Text(CategoriesPageStringKeys.ActionAllow)),
        ];
        Rebuild();
    }

    // ── Loading and search ──

    public async Task LoadAsync()
    {
        // With no one signed in nothing loads, and IsBusy is never set.
        if (actor() is not { } who)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Runs on the thread pool. When there is no query, or it reads nothing, the terminal
            // counts as originating.
            var standing = await Task.Run(() => writeOwnership?.Read(), life.Token).ConfigureAwait(true);
            originates = standing?.ThisTerminalOriginates ?? true;
            var tree = await categoryTree.InvokeAsync(who, true, life.Token).ConfigureAwait(true);
            // Brands are filtered by the store using the committed search, and archived brands are
            // included so they can be listed and restored.
            var brands = await brandList.InvokeAsync(who, new BrandListRequest
            {
                Search = committedSearch,
                PageSize = BrandPageSize,
                IncludeArchived = true,
            }, life.Token).ConfigureAwait(true);
            // If either read is refused, the page warns and keeps the previous nodes and brand
            // rows without rebuilding.
            if (tree.Verdict != GuardVerdict.Executed || brands.Verdict != GuardVerdict.Executed)
            {
                notifier.Warning(Text(CategoriesPageStringKeys.Refused));
                return;
            }

            // Flattened so Rebuild, Find and FillChoices can work over one list rather than
            // walking the tree.
            nodes = Flatten(tree.Result.Roots).ToList();
            brandRows = brands.Result.Rows.ToList();
            Rebuild();
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested)
        {
        }
        finally
        {
            // Cleared on every path. Exceptions other than the page's own cancellation leave
            // LoadAsync and reach the caller, which for the view is Observe.
            IsBusy = false;
        }
    }

    /// <summary>Commits the find box: categories filter by name, brands are searched by the store.</summary>
    public Task SearchAsync()
    {
        // Trimmed, so "  tea " commits as "tea", and a box holding only spaces commits as no
        // search.
        committedSearch = SearchText.Trim();
        Notify(nameof(IsSearching));
        return LoadAsync();
    }

    public void ToggleExpanded(Guid categoryUid)
    {
        // Remove returns false when the uid was not collapsed, so the same call both collapses and
        // expands. Rebuild only reads this set for roots.
        if (!collapsed.Remove(categoryUid))
        {
            collapsed.Add(categoryUid);
        }

        Rebuild();
    }

    public void ToggleArchived()
    {
        showArchived = !showArchived;
        Rebuild();
    }

    public void OpenProducts(CategoryRowViewModel row)
    {
        // The archived header stands for no category, so it opens nothing.
        if (row.Kind != CategoryRowKind.ArchivedHeader)
        {
            openProducts(ProductsIntent.InCategory(row.Uid));
        }
    }

    public void OpenProducts(BrandRowViewModel row) => openProducts(ProductsIntent.OfBrand(row.Uid));

    // ── Category editor ──

    public void BeginNewCategory()
    {
        // Also reached after a save with another set, so losing the right to manage in between
        // stops the next editor from opening.
        if (!CanManage)
        {
            return;
        }

        OpenEditor(null);
    }

    public void BeginEditCategory(Guid categoryUid)
    {
        // A uid that the last load did not return, for example one just removed, opens nothing.
        if (!CanManage || Find(categoryUid) is not { } node)
        {
            return;
        }

        OpenEditor(node);
    }

    private void OpenEditor(CategoryTreeNode? node)
    {
        editedUid = node?.Category.Uid ?? Guid.Empty;
        // Parent choices start with "none" and leave out the category itself.
        FillChoices(ParentChoices, Text(CategoriesPageStringKeys.ParentNone), editedUid);
        var category = node?.Category;
        EditName = category?.Name ?? string.Empty;
        // For a new category both sides are null, so the "none" choice, whose Uid is null,
        // matches. A parent that is not offered, such as an archived one, falls back to "none" as
        // well.
        EditParent = ParentChoices.FirstOrDefault(choice => choice.Uid == category?.ParentUid) ?? ParentChoices[0];
        // A new category is placed after the live top-level ones: with three of them, it starts at
        // 3.
        EditOrder = category?.DisplayOrder ?? nodes.Count(n => n.Category.ParentUid is null && !n.Category.IsArchived);
        EditTracksExpiry = category?.ExpiryDefaults.ExpiryTracked ?? false;
        // A null OnExpiry, or a new category, matches the not-set option, whose action is null.
        EditExpiryAction = ExpiryActions.FirstOrDefault(option => option.Action == category?.ExpiryDefaults.OnExpiry) ?? ExpiryActions[0];
        EditorProductsText = node is null ? string.Empty : Count(node.TotalProductCount);
        EditorError = string.Empty;
        // These values are derived rather than set through Set, so they are notified by hand
        // before the editor shows.
        Notify(nameof(IsNewCategory));
        Notify(nameof(EditorTitle));
        Notify(nameof(EditorProductsText));
        // The flag is set before the event so the view's focus handler runs against an open
        // editor.
        IsEditorOpen = true;
        EditorOpened?.Invoke(this, EventArgs.Empty);
    }

    public void IncreaseOrder() => EditOrder = editOrder + 1;

    public void DecreaseOrder() => EditOrder = editOrder - 1;

    /// <summary>Escape: closes the editor, asking first when its name was changed.</summary>
    public void RequestCloseEditor()
    {
        // Compares the trimmed typed name with the saved name, which is empty for a new category.
        // Any difference asks first; for example, typing "Tea" into a new editor and pressing
        // Escape raises the question.
        if (!string.Equals(EditName.Trim(), Find(editedUid)?.Category.Name ?? string.Empty, StringComparison.Ordinal))
            LeaveQuestion.Ask(() => { });
        else
            CloseEditor();
    }

    /// <summary>
    /// The fields are not cleared here; the next OpenEditor fills them again.
    /// </summary>
    public void CloseEditor()
    {
        IsEditorOpen = false;
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void OpenEditedCategoryProducts()
    {
        if (editedUid != Guid.Empty && openProducts(ProductsIntent.InCategory(editedUid)))
        {
            IsEditorOpen = false;
        }
    }

    /// <summary>Saves the category; <paramref name="another"/> opens the editor again, empty, for the next one.</summary>
    public async Task SaveCategoryAsync(bool another = false)
    {
        // Being busy blocks a second save, for example from a repeated key, while one is still
        // running.
        if (!IsEditorOpen || IsBusy || actor() is not { } who)
        {
            return;
        }

        string name = EditName.Trim();
        // A blank name is refused before any operation runs.
        if (name.Length == 0)
        {
            EditorError = Text(CategoriesPageStringKeys.ErrorUnknown);
            return;
        }

        // Values the form does not edit, such as the Urdu name, the colour and the other expiry
        // defaults, are carried over from the saved category; a new one takes
        // CategoryExpiryDefaults.None.
        var former = Find(editedUid)?.Category;
        var expiry = (former?.ExpiryDefaults ?? CategoryExpiryDefaults.None) with
        {
            ExpiryTracked = EditTracksExpiry,
            OnExpiry = EditExpiryAction?.Action,
        };
        var edit = new CategoryEdit(editedUid, name, former?.NameUrdu ?? string.Empty, EditParent?.Uid,
            former?.Colour ?? string.Empty, EditOrder, expiry);
        var outcome = await Run(() => saveCategory.InvokeAsync(who, edit, life.Token)).ConfigureAwait(true);
        // Null means Run caught an exception or a cancellation.
        if (outcome is not { } done)
        {
            EditorError = Text(CategoriesPageStringKeys.ErrorFailed);
            return;
        }

        // The guard declined to run the operation.
        if (done.Verdict != GuardVerdict.Executed)
        {
            EditorError = Text(CategoriesPageStringKeys.ErrorPermission);
            return;
        }

        switch (done.Result.Verdict)
        {
            // A save that changed nothing counts as success, just like an applied one.
            case CatalogGroupVerdict.Applied:
            case CatalogGroupVerdict.NoChange:
                IsEditorOpen = false;
                notifier.Info(Text(CategoriesPageStringKeys.SavedCategory, name));
                // The reload comes before BeginNewCategory so the next editor's parent choices and
                // default order include the category just saved.
                await LoadAsync().ConfigureAwait(true);
                if (another) BeginNewCategory();
                else FindFocusRequested?.Invoke(this, EventArgs.Empty);
                break;
            default:
                EditorError = GroupError(done.Result.Verdict);
                break;
        }
    }

    /// <summary>Archives the edited category; one that still holds products opens the move step.</summary>
    public async Task BeginArchiveAsync()
    {
        // Only a saved category can be archived, and only from the open editor.
        if (!IsEditorOpen || editedUid == Guid.Empty || actor() is not { } who)
        {
            return;
        }

        // Captured before the await, since the editor's state can change while the operation runs.
        Guid uid = editedUid;
        var outcome = await Run(() => archiveCategory.InvokeAsync(who, (uid, true), life.Token)).ConfigureAwait(true);
        if (outcome is not { } done || done.Verdict != GuardVerdict.Executed)
        {
            EditorError = Text(outcome is null ? CategoriesPageStringKeys.ErrorFailed : CategoriesPageStringKeys.ErrorPermission);
            return;
        }

        // Archiving is tried directly; only a refusal because the category holds products leads to
        // the move step.
        if (done.Result.Verdict == CatalogGroupVerdict.HoldsProducts)
        {
            IsEditorOpen = false;
            OpenArchiveDialog(uid);
            return;
        }

        if (done.Result.Verdict is CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange)
        {
            IsEditorOpen = false;
            // The name is looked up before the reload, while the category is still in the loaded
            // nodes.
            notifier.Info(Text(CategoriesPageStringKeys.ArchivedCategory, Find(uid)?.Category.Name ?? string.Empty));
            await LoadAsync().ConfigureAwait(true);
            FindFocusRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        EditorError = GroupError(done.Result.Verdict);
    }

    // ── Move-then-archive ──

    private void OpenArchiveDialog(Guid categoryUid)
    {
        archivingUid = categoryUid;
        ArchiveCategoryName = Find(categoryUid)?.Category.Name ?? string.Empty;
        // With no "none" entry, every live category except this one is offered, subcategories
        // included.
        FillChoices(MoveTargets, null, categoryUid);
        // Reset so the user has to pick a target each time the dialog opens.
        MoveTarget = null;
        ArchiveError = string.Empty;
        Notify(nameof(ArchiveCategoryName));
        IsArchiveOpen = true;
        ArchiveOpened?.Invoke(this, EventArgs.Empty);
    }

    public void CloseArchiveDialog()
    {
        IsArchiveOpen = false;
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task MoveAndArchiveAsync()
    {
        if (!IsArchiveOpen || IsBusy || actor() is not { } who)
        {
            return;
        }

        if (MoveTarget?.Uid is not { } target)
        {
            ArchiveError = Text(CategoriesPageStringKeys.MoveNoTarget);
            return;
        }

        // Captured so the whole step works on one category even if the dialog state changes during
        // the awaits.
        Guid from = archivingUid;
        IsBusy = true;
        try
        {
            // The list of products to move is read on the thread pool.
            var products = await Task.Run(() => sources.ProductsToMoveFrom(from), life.Token).ConfigureAwait(true);
            int movedCount = 0;
            // With no products to move, the step goes straight to archiving and reports a count of
            // 0.
            if (products.Count > 0)
            {
                var moved = await moveProducts.InvokeAsync(who, new MoveProductsRequest(products, target), life.Token).ConfigureAwait(true);
                if (moved.Verdict != GuardVerdict.Executed)
                {
                    ArchiveError = Text(CategoriesPageStringKeys.ErrorPermission);
                    return;
                }

                // Each refusal reason has its own message; any other reason gets the generic
                // products message.
                if (moved.Result.Verdict is not (MoveProductsVerdict.Applied or MoveProductsVerdict.NoChange))
                {
                    ArchiveError = Text(moved.Result.Verdict switch
                    {
                        MoveProductsVerdict.NothingSelected => CategoriesPageStringKeys.MoveRefusedNothing,
                        MoveProductsVerdict.UnknownCategory => CategoriesPageStringKeys.MoveRefusedUnknownCategory,
                        MoveProductsVerdict.CategoryArchived => CategoriesPageStringKeys.MoveRefusedArchived,
                        _ => CategoriesPageStringKeys.MoveRefusedProducts,
                    });
                    return;
                }

                movedCount = moved.Result.Moved;
            }

            // The archive runs again now the products have moved. If it is still refused, the
            // moved products stay where they went and the dialog reports the block.
            var archived = await archiveCategory.InvokeAsync(who, (from, true), life.Token).ConfigureAwait(true);
            if (archived.Verdict != GuardVerdict.Executed
                || archived.Result.Verdict is not (CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange))
            {
                ArchiveError = Text(CategoriesPageStringKeys.MoveStillBlocked);
                return;
            }

            IsArchiveOpen = false;
            notifier.Info(Text(CategoriesPageStringKeys.Moved, ArchiveCategoryName, movedCount));
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested)
        {
            // The page's own cancellation ends the step quietly, with no reload.
            return;
        }
        catch (Exception)
        {
            // Unlike LoadAsync, a failure here is shown in the dialog rather than passed to the
            // caller.
            ArchiveError = Text(CategoriesPageStringKeys.ErrorFailed);
            return;
        }
        finally
        {
            // Cleared before the reload, which sets IsBusy again itself.
            IsBusy = false;
        }

        // Only a full success reaches this point, since every failure path above returns.
        await LoadAsync().ConfigureAwait(true);
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task RestoreCategoryAsync(Guid categoryUid)
    {
        // Restoring does not need an open dialog; the row's restore button calls this directly.
        if (!CanManage || actor() is not { } who)
        {
            return;
        }

        var outcome = await Run(() => archiveCategory.InvokeAsync(who, (categoryUid, false), life.Token)).ConfigureAwait(true);
        if (outcome is { Verdict: GuardVerdict.Executed } done
            && done.Result.Verdict is CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange)
        {
            // The name is read before the reload, from the nodes as they were.
            notifier.Info(Text(CategoriesPageStringKeys.RestoredCategory, Find(categoryUid)?.Category.Name ?? string.Empty));
            await LoadAsync().ConfigureAwait(true);
        }
        else
        {
            notifier.Warning(Text(CategoriesPageStringKeys.Refused));
        }
    }

    // ── Brands ──

    public void BeginNewBrand()
    {
        if (!CanManage)
        {
            return;
        }

        OpenBrand(Guid.Empty, string.Empty);
    }

    public void BeginEditBrand(Guid brandUid)
    {
        // A brand that is not among the loaded rows opens nothing.
        if (!CanManage || brandRows.FirstOrDefault(row => row.Brand.Uid == brandUid) is not { } row)
        {
            return;
        }

        OpenBrand(brandUid, row.Brand.Name);
    }

    /// <summary>
    /// Guid.Empty with an empty name opens a new brand. The derived titles and flags are notified
    /// before the flag opens the editor and BrandOpened moves focus.
    /// </summary>
    private void OpenBrand(Guid uid, string name)
    {
        editedBrandUid = uid;
        BrandName = name;
        BrandError = string.Empty;
        BrandNameField.ClearMessage();
        Notify(nameof(IsNewBrand));
        Notify(nameof(BrandTitle));
        Notify(nameof(BrandFormTitle));
        Notify(nameof(CanArchiveBrand));
        Notify(nameof(CanSaveAnotherBrand));
        IsBrandOpen = true;
        BrandOpened?.Invoke(this, EventArgs.Empty);
    }

    public void CloseBrandDialog()
    {
        IsBrandOpen = false;
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Saves the brand; <paramref name="another"/> leaves the editor open, empty, for the next one.</summary>
    public async Task SaveBrandAsync(bool another)
    {
        // Being busy blocks a second save while one is running.
        if (!IsBrandOpen || IsBusy || actor() is not { } who)
        {
            return;
        }

        string name = BrandName.Trim();
        if (name.Length == 0)
        {
            BrandError = Text(CategoriesPageStringKeys.ErrorUnknown);
            return;
        }

        // A saved brand keeps its stored Urdu name. A new one, whose Guid.Empty matches no row,
        // gets an empty name.
        string urdu = brandRows.FirstOrDefault(row => row.Brand.Uid == editedBrandUid)?.Brand.NameUrdu ?? string.Empty;
        var edit = new BrandEdit(editedBrandUid, name, urdu);
        var outcome = await Run(() => saveBrand.InvokeAsync(who, edit, life.Token)).ConfigureAwait(true);
        if (outcome is not { } done || done.Verdict != GuardVerdict.Executed)
        {
            BrandError = Text(outcome is null ? CategoriesPageStringKeys.ErrorFailed : CategoriesPageStringKeys.ErrorPermission);
            return;
        }

        if (done.Result.Verdict is not (CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange))
        {
            BrandError = GroupError(done.Result.Verdict);
            return;
        }

        notifier.Info(Text(CategoriesPageStringKeys.SavedBrand, name));
        // The reload comes first, so the list already shows the saved brand when the form reopens
        // or closes.
        await LoadAsync().ConfigureAwait(true);
        if (another)
        {
            // Reopening raises BrandOpened again, which puts focus back on the empty name field.
            OpenBrand(Guid.Empty, string.Empty);
        }
        else
        {
            CloseBrandDialog();
        }
    }

    public async Task ArchiveBrandAsync()
    {
        // Only a saved brand can be archived, and only from the open brand editor.
        if (!IsBrandOpen || editedBrandUid == Guid.Empty || actor() is not { } who)
        {
            return;
        }

        Guid uid = editedBrandUid;
        var outcome = await Run(() => archiveBrand.InvokeAsync(who, (uid, true), life.Token)).ConfigureAwait(true);
        if (outcome is { Verdict: GuardVerdict.Executed } done
            && done.Result.Verdict is CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange)
        {
            // The message uses the name currently in the field.
            notifier.Info(Text(CategoriesPageStringKeys.ArchivedBrand, BrandName));
            CloseBrandDialog();
            await LoadAsync().ConfigureAwait(true);
            return;
        }

        // An outcome that ran but was refused shows the verdict's message; anything else shows the
        // permission text.
        BrandError = outcome is { Verdict: GuardVerdict.Executed } refused
            ? GroupError(refused.Result.Verdict)
            : Text(CategoriesPageStringKeys.ErrorPermission);
    }

    public async Task RestoreBrandAsync(Guid brandUid)
    {
        if (!CanManage || actor() is not { } who)
        {
            return;
        }

        var outcome = await Run(() => archiveBrand.InvokeAsync(who, (brandUid, false), life.Token)).ConfigureAwait(true);
        if (outcome is { Verdict: GuardVerdict.Executed } done
            && done.Result.Verdict is CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange)
        {
            string name = brandRows.FirstOrDefault(row => row.Brand.Uid == brandUid)?.Brand.Name ?? string.Empty;
            notifier.Info(Text(CategoriesPageStringKeys.RestoredBrand, name));
            await LoadAsync().ConfigureAwait(true);
        }
        else
        {
            notifier.Warning(Text(CategoriesPageStringKeys.Refused));
        }
    }

    public void Dispose()
    {
        // Cancelled, not disposed: a read still finishing after the page closes sees the cancelled token.
        life.Cancel();
    }

    // ── Rows ──

    private void Rebuild()
    {
        // The categories and brands are rebuilt in full from nodes, brandRows, the committed
        // search, the collapsed roots and the archived toggle.
        Categories.Clear();
        string find = committedSearch;
        // An empty search matches every category. Otherwise a name matches when it contains the
        // search text, ignoring case in the current culture.
        bool Matches(CategoryTreeNode node) => find.Length == 0
            || node.Category.Name.Contains(find, StringComparison.CurrentCultureIgnoreCase);

        var live = nodes.Where(node => !node.Category.IsArchived).ToList();
        var liveUids = live.Select(node => node.Category.Uid).ToHashSet();
        // A root is a live category with no parent or with a parent that is not live. For example,
        // a child of an archived category is listed at the top level.
        foreach (var root in Ordered(live.Where(node => node.Category.ParentUid is not { } parent || !liveUids.Contains(parent))))
        {
            // Rows go two levels deep: each root and its direct children.
            var children = Ordered(live.Where(node => node.Category.ParentUid == root.Category.Uid)).ToList();
            var shownChildren = children.Where(Matches).ToList();
            // A root is kept when it matches or when any of its children does, so a matching child
            // always shows under its root.
            if (!Matches(root) && shownChildren.Count == 0)
            {
                continue;
            }

            // While searching, every kept root is open, whatever the collapsed set says.
            bool expanded = find.Length > 0 || !collapsed.Contains(root.Category.Uid);
            // HasChildren counts every child, even those the search hides.
            Categories.Add(Row(root, CategoryRowKind.Category, false, children.Count > 0, expanded));
            if (expanded)
            {
                foreach (var child in find.Length > 0 ? shownChildren : children)
                {
                    Categories.Add(Row(child, CategoryRowKind.Category, true, false, false));
                }
            }
        }

        // Archived categories at any depth form one flat list, filtered by the same search.
        var archived = Ordered(nodes.Where(node => node.Category.IsArchived && Matches(node))).ToList();
        if (archived.Count > 0)
        {
            Categories.Add(new CategoryRowViewModel
            {
                Kind = CategoryRowKind.ArchivedHeader,
                Name = Text(CategoriesPageStringKeys.ArchivedRow),
                Count = Count(archived.Count),
                HasChildren = true,
                IsExpanded = showArchived,
                TwistyName = Text(showArchived ? CategoriesPageStringKeys.HideSubcategories : CategoriesPageStringKeys.ShowSubcategories),
            });
            // The header is always listed when archived categories exist; its members are listed
            // only while the section is open.
            if (showArchived)
            {
                foreach (var node in archived)
                {
                    Categories.Add(Row(node, CategoryRowKind.ArchivedCategory, false, false, false));
                }
            }
        }

        Brands.Clear();
        bool manage = CanManage;
        // Live brands come before archived ones, because false orders before true; each group is
        // then sorted by name, ignoring case.
        foreach (var row in brandRows.OrderBy(row => row.Brand.IsArchived).ThenBy(row => row.Brand.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Brands.Add(new BrandRowViewModel(
                row.Brand.Uid,
                row.Brand.Name,
                row.Brand.IsArchived ? string.Empty : Count(row.ProductCount),
                Text(CategoriesPageStringKeys.OpenBrandProducts),
                row.CategoryCount > 0 ? localiser.Plural(CategoriesPageStringKeys.SoldIn, row.CategoryCount) : Text(CategoriesPageStringKeys.NoCategory),
                row.Brand.IsArchived,
                row.Brand.IsArchived ? Text(CategoriesPageStringKeys.ArchivedPill) : string.Empty,
                row.Brand.IsArchived ? Text(CategoriesPageStringKeys.Restore) : string.Empty,
                row.Brand.IsArchived && manage));
        }

        // These values depend on the collections, on the actor and on the tax setting, so they are
        // raised after every rebuild.
        Notify(nameof(IsEmpty));
        Notify(nameof(CanManage));
        Notify(nameof(ShowsTaxRate));
    }

    private CategoryRowViewModel Row(CategoryTreeNode node, CategoryRowKind kind, bool sub, bool hasChildren, bool expanded)
    {
        var category = node.Category;
        // No rate is looked up while tax is not charged, so the tax text stays empty.
        var rate = ShowsTaxRate ? sources.TaxRates.RateOf(category.DefaultTaxGroupUid) : null;
        bool archived = kind == CategoryRowKind.ArchivedCategory;
        return new CategoryRowViewModel
        {
            Kind = kind,
            Uid = category.Uid,
            Name = category.Name,
            Count = Count(sub ? node.ProductCount : node.TotalProductCount),
            Order = category.DisplayOrder.ToString(CultureInfo.CurrentCulture),
            IsSubcategory = sub,
            HasChildren = hasChildren,
            IsExpanded = expanded,
            TracksExpiry = !sub && category.ExpiryDefaults.ExpiryTracked,
            TracksExpiryText = !sub && category.ExpiryDefaults.ExpiryTracked ? Text(CategoriesPageStringKeys.TracksExpiry) : string.Empty,
            TaxText = rate is { } info ? (info.Name.Length > 0 ? info.Name : formatter.Percent(info.Percent)) : string.Empty,
            TaxIsMuted = category.DefaultTaxGroupUid is null,
            CountName = Text(CategoriesPageStringKeys.OpenCategoryProducts),
            TwistyName = Text(expanded ? CategoriesPageStringKeys.HideSubcategories : CategoriesPageStringKeys.ShowSubcategories),
            RestoreText = archived ? Text(CategoriesPageStringKeys.Restore) : string.Empty,
            CanRestore = archived && CanManage,
        };
    }

    /// <summary>
    /// Sorted by display order, with equal orders sorted by name, ignoring case.
    /// </summary>
    private static IEnumerable<CategoryTreeNode> Ordered(IEnumerable<CategoryTreeNode> items) =>
        items.OrderBy(node => node.Category.DisplayOrder).ThenBy(node => node.Category.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Depth first, with each parent before its children: a root A with children B and C yields A,
    /// B, C.
    /// </summary>
    private static IEnumerable<CategoryTreeNode> Flatten(IEnumerable<CategoryTreeNode> roots)
    {
        foreach (var node in roots)
        {
            yield return node;
            foreach (var child in Flatten(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// A linear search of the loaded nodes; null when the uid is not loaded.
    /// </summary>
    private CategoryTreeNode? Find(Guid uid) => nodes.FirstOrDefault(node => node.Category.Uid == uid);

    /// <summary>Live categories other than <paramref name="except"/> (and, for a parent, its own subtree's children).</summary>
    private void FillChoices(ObservableCollection<CategoryChoice> target, string? none, Guid except)
    {
        target.Clear();
        if (none is not null)
        {
            target.Add(new CategoryChoice(null, none));
        }

        // For the parent picker, only live top-level categories qualify. The move picker, which
        // has no "none" entry, offers every live category except the one being archived.
        foreach (var node in Ordered(nodes.Where(node => !node.Category.IsArchived && node.Category.Uid != except
                     && (none is null || node.Category.ParentUid is null))))
        {
            target.Add(new CategoryChoice(node.Category.Uid, node.Category.Name));
        }
    }

    /// <summary>
    /// Keeps IsBusy set for the call and turns any exception, cancellation included, into null.
    /// Callers treat null as a failed run.
    /// </summary>
    private async Task<GuardedOutcome<T>?> Run<T>(Func<Task<GuardedOutcome<T>>> work)
    {
        IsBusy = true;
        try
        {
            return await work().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns a refused verdict into its message; any verdict without its own message gets the
    /// unknown-error text.
    /// </summary>
    private string GroupError(CatalogGroupVerdict verdict) => Text(verdict switch
    {
        CatalogGroupVerdict.DuplicateName => CategoriesPageStringKeys.ErrorDuplicate,
        CatalogGroupVerdict.TooDeep => CategoriesPageStringKeys.ErrorTooDeep,
        CatalogGroupVerdict.HoldsProducts => CategoriesPageStringKeys.ArchiveRefusedText,
        _ => CategoriesPageStringKeys.ErrorUnknown,
    });

    /// <summary>
    /// Grouped digits with no decimals in the current culture, for example 1234 as "1,234" in
    /// English (United States).
    /// </summary>
    private string Count(int count) => count.ToString("N0", CultureInfo.CurrentCulture);

    private string Text(ResourceKey key) => localiser.Text(key);

    /// <summary>
    /// Both placeholders are always filled; the count defaults to 0 when a message has no count.
    /// </summary>
    private string Text(ResourceKey key, string name, int count = 0) => localiser.Text(key, new Dictionary<string, string>
    {
        ["name"] = name,
        ["count"] = Count(count),
    });

    /// <summary>
    /// Nothing is raised when the value is equal to the old one. The caller's member name becomes
    /// the property reported as changed.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        Notify(name);
    }
}
