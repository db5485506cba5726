using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Products area - one menu entry - holding the master list and the form together.</summary>
/// <remarks>
/// The area is the list with the form open over it as a page of its own: find the product,
/// change it, and go back to the list.
/// </remarks>
public sealed class ProductsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle
{
    // The destinations that arrive here before anything expects them to: opening one product
    // for editing, or a blank form. They are held for the area's first load.
    private ProductsIntent? _deferredIntent;
    /// <summary>
    /// A bare product to open, kept apart from the intent; an intent takes precedence when both are
    /// waiting.
    /// </summary>
    private Guid? _deferredProduct;

    public string Title { get; private set; } = string.Empty;

    public ProductsPageViewModel(ILocaliser localiser, ProductListViewModel list, ProductsViewModel page)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(page);

        Localiser = localiser;
        List = list;
        Page = page;

        // The status is cleared before the form opens, so a message from the last save is not
        // shown over another product.
        list.OpenRequested += (_, uid) =>
        {
            // Clear the earlier status before the form opens.
            page.ForgetStatus();
            page.BeginEdit(uid);
        };

        list.NewRequested += (_, _) =>
        {
            // Same: clear first.
            page.ForgetStatus();
            page.BeginCreate();
        };

        // The form reporting a change means the list behind it is stale.
        page.Changed += (_, _) => list.LoadAsync();
        page.PropertyChanged += OnPageChanged;

        // Write actions on list tiles are guarded by the active branch's write flag.
        list.AttachWriteAllowed(() => page.IsWriteAllowed);

        PageKeys = new PageKeys(localiser, "products", new[]
        {
            SalesCommand.PageSave,
            SalesCommand.PageNew,
        });

        // This fills the title and keys once now, since the base only calls Resolve again on later
        // changes.
        Resolve();
    }

    /// <summary>
    /// The keys this page's top strip shows the shortcuts for. Installed by the window while
    /// this page is on screen; left behind with it.
    /// </summary>
    public PageKeys PageKeys { get; }

    public ILocaliser Localiser { get; }
    public ProductListViewModel List { get; }
    public ProductsViewModel Page { get; }

    /// <summary>The form is the thing on screen - the list stays built behind it.</summary>
    public bool IsPageOpen => Page.IsFormOpen;

    /// <summary>The master list, which is what an open always starts on.</summary>
    public bool IsListOpen => !Page.IsFormOpen;

    /// <summary>Carries out where the clerk arrived from.</summary>
    public void Apply(ProductsIntent? intent)
    {
        // Null or an unknown kind leaves everything as it is. ShowProduct with no product falls
        // through and is ignored.
        switch (intent?.Kind)
        {
            case ProductsIntentKind.FilterList:
                List.Narrow(Worklist(intent.Chip), intent.CategoryUid, intent.BrandUid);
                // The import narrowing goes on top of the chip, category and brand narrowing.
                if (intent.ImportRecordUid is { } importRecord)
                    List.NarrowToImport(importRecord);
                break;
            case ProductsIntentKind.ShowProduct when intent.ProductUid is not null:
            case ProductsIntentKind.NewProduct:
                // This is only stored here; it takes effect at the next LoadAsync, through
                // OpenDeferred.
                _deferredIntent = intent;
                break;
        }
    }

    /// <summary>Opens one product in the form once the list behind it has loaded.</summary>
    public void OpenProductWhenLoaded(Guid productUid)
    {
        _deferredProduct = productUid;
    }

    /// <summary>True once the first load has finished.</summary>
    public bool IsLoaded { get; private set; }

    public async Task LoadAsync()
    {
        try
        {
            // The form loads first so that BeginEdit in OpenDeferred has its lookups; the list
            // follows behind.
            await Page.LoadAsync();
            OpenDeferred();
            await List.LoadAsync();
        }
        finally
        {
            // This is set even when a load throws, so anything waiting on IsLoaded is not left
            // hanging.
            IsLoaded = true;
            Notify(nameof(IsLoaded));
        }
    }

    public void OnShown(bool firstTime)
    {
        // The first open is the load. A later one reloads the form with the list right behind it.
        if (!firstTime)
            _ = RefreshAsync();
    }

    public void OnHidden()
    {
    }

    public async Task RefreshAsync()
    {
        await Page.LoadAsync();
        await List.LoadAsync();
    }

    private void OpenDeferred()
    {
        // Both fields are taken and cleared first, so each arrival opens at most once.
        var intent = _deferredIntent;
        var product = _deferredProduct;
        _deferredIntent = null;
        _deferredProduct = null;

        if (intent is { Kind: ProductsIntentKind.ShowProduct, ProductUid: { } uid })
        {
            Page.BeginEdit(uid);
            if (intent.OpensDistribution)
                Page.OpenDistributeStock();
            // History is only selected when the tab exists; index 6 depends on the order of the
            // tabs.
            if (intent.ShowsHistory && Page.ShowsHistoryTab)
                Page.SelectedTab = 6; // the History tab
        }
        else if (intent is { Kind: ProductsIntentKind.NewProduct })
        {
            Page.BeginCreate();
        }
        else if (product is { } uid2)
            Page.BeginEdit(uid2);
    }

    /// <summary>Back to the list - from the strip's back control, or the form's own Cancel.</summary>
    public void BackToList() => Page.CancelForm();

    protected override void Resolve()
    {
        Title = Localiser.Text(ProductsPageStringKeys.BackToProducts);
        List.Refresh();
        Page.RefreshKeys();
    }

    private static ProductWorklist Worklist(ProductListChip chip) => chip switch
    {
        ProductListChip.Incomplete => ProductWorklist.Incomplete,
        ProductListChip.NoBarcode => ProductWorklist.NoBarcode,
        ProductListChip.NoCategory => ProductWorklist.NoCategory,
        ProductListChip.NotSold => ProductWorklist.NotSold,
        ProductListChip.Archived => ProductWorklist.Archived,
        ProductListChip.NeverStocked => ProductWorklist.NeverStocked,
        _ => ProductWorklist.All,
    };

    private void OnPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means every property changed, so both flags are raised then too.
        if (e.PropertyName is null or "" or nameof(ProductsViewModel.IsFormOpen))
        {
            Notify(nameof(IsPageOpen));
            Notify(nameof(IsListOpen));
        }
    }
}
