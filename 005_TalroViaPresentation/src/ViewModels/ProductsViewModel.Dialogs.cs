using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The dialogs the form opens over itself: leaving with unsaved edits, archiving the product, and
/// the categories and brands editor.
/// </summary>
public sealed partial class ProductsViewModel
{
    /// <summary>Whether the leave question is open.</summary>
    public bool IsLeaveOpen => leaveOpen;

    public string LeaveTitle => Localiser.Text(ProductsPageStringKeys.LeaveTitle);

    public string LeaveQuestion => Localiser.Text(editing is null ? ProductsPageStringKeys.LeaveQuestionNew : ProductsPageStringKeys.LeaveQuestionEdit,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = editingName });

    public string LeaveConsequence => Localiser.Text(ProductsPageStringKeys.LeaveConsequence);

    public string LeaveDiscardLabel => Localiser.Text(ProductsPageStringKeys.LeaveDiscard);

    public string LeaveKeepLabel => Localiser.Text(ProductsPageStringKeys.LeaveKeep);

    /// <summary>Leaves at once when nothing is unsaved; otherwise asks, and leaves only when the edits are given up.</summary>
    public void AskToLeave(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        if (!isFormOpen || !HasUnsavedChanges || !IsWriteAllowed)
        {
            proceed();
            return;
        }

        leaveOpen = true;
        leaveContinuation = () =>
        {
            CloseForm();
            proceed();
        };
        NotifyLeave();
    }

    /// <summary>Gives up the unsaved edits and carries on with what leaving meant.</summary>
    public void ConfirmLeave()
    {
        var carryOn = leaveContinuation;
        leaveOpen = false;
        leaveContinuation = null;
        NotifyLeave();
        carryOn?.Invoke();
    }

    /// <summary>Closes the leave question and stays on the form.</summary>
    public void KeepEditing()
    {
        leaveOpen = false;
        leaveContinuation = null;
        NotifyLeave();
    }

    private void NotifyLeave()
    {
        Notify(nameof(IsLeaveOpen));
        NotifyDialog();
    }

    /// <summary>Whether the archive question is open.</summary>
    public bool IsArchiveOpen => archiveOpen;

    /// <summary>What is on the shelf of the product about to be archived.</summary>
    public string ArchiveStockValue => archivePreview is { } stock
        ? Localiser.Text(ProductsPageStringKeys.ArchiveStockValue, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["quantity"] = Formatter.Quantity(stock.Quantity),
            ["value"] = Formatter.Amount(stock.Value),
            ["options"] = Formatter.Count(archiveOptions),
        })
        : string.Empty;

    /// <summary>Asks before archiving a product, showing what stock it still holds.</summary>
    public Task ArchiveAsync(Guid productUid)
    {
        if (!permissions.Has(Permissions.ProductArchive) || products.Find(productUid) is not { } product)
        {
            return Task.CompletedTask;
        }

        archiving = productUid;
        archiveOptions = products.VariantsOf(productUid, false).Count;
        archivePreview = ProductUnitOf(product) is { } unit ? stockOnHand.Read(productUid, unit) : null;
        archiveOpen = true;
        Notify(nameof(IsArchiveOpen));
        Notify(nameof(ArchiveStockValue));
        NotifyDialog();
        return Task.CompletedTask;
    }

    /// <summary>Closes the archive question without archiving.</summary>
    public void CloseArchive()
    {
        archiveOpen = false;
        archiving = Guid.Empty;
        archivePreview = null;
        Notify(nameof(IsArchiveOpen));
        NotifyDialog();
    }

    /// <summary>Archives the product the question was asked about, then goes back to the list.</summary>
    public async Task ConfirmArchiveAsync(CancellationToken cancellationToken = default)
    {
        if (!archiveOpen || archiving == Guid.Empty)
        {
            return;
        }

        var uid = archiving;
        subject = products.Find(uid)?.Name ?? editingName;
        var outcome = await administration.Archive.InvokeAsync(
            actors.BeginActionAs(), new ArchiveProductRequest(uid, Confirmed: true), cancellationToken).ConfigureAwait(true);
        CloseArchive();
        lastAction = outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied
            ? ProductsAction.Archived
            : ProductsAction.None;
        Record(outcome);
        if (lastAction == ProductsAction.Archived)
        {
            CloseForm();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The categories and brands editor, while it is open over the form.</summary>
    public CategoriesPageViewModel? GroupEditor { get; private set; }

    public bool IsGroupEditorOpen => GroupEditor is { } editor && (editor.IsEditorOpen || editor.IsBrandOpen);

    public bool IsCategoryEditorOpen => GroupEditor is { IsEditorOpen: true };

    public bool IsBrandEditorOpen => GroupEditor is { IsBrandOpen: true };

    /// <summary>Opens the category editor over the form, with what was typed in the picker as its name.</summary>
    public async Task<bool> BeginNewCategoryAsync(string? typed)
    {
        if (await OpenGroupEditorAsync().ConfigureAwait(true) is not { } editor)
        {
            return false;
        }

        editor.BeginNewCategory();
        editor.EditName = typed?.Trim() ?? string.Empty;
        NotifyGroupEditor();
        return true;
    }

    /// <summary>Opens the brand editor over the form.</summary>
    public async Task<bool> BeginNewBrandAsync(string? typed)
    {
        if (await OpenGroupEditorAsync().ConfigureAwait(true) is not { } editor)
        {
            return false;
        }

        editor.BeginNewBrand();
        editor.BrandName = typed?.Trim() ?? string.Empty;
        NotifyGroupEditor();
        return true;
    }

    /// <summary>Closes the categories and brands editor and reads what it made.</summary>
    public void CloseGroupEditor()
    {
        if (GroupEditor is not { } editor)
        {
            return;
        }

        editor.CloseEditor();
        editor.CloseBrandDialog();
        editor.PropertyChanged -= OnGroupEditorChanged;
        editor.Dispose();
        GroupEditor = null;
        NotifyGroupEditor();
        _ = ChooseMadeGroupsAsync();
    }

    /// <summary>Reads the pick lists again and chooses the category and brand the editor made.</summary>
    private async Task ChooseMadeGroupsAsync()
    {
        var known = references.Categories.Select(each => each.Uid).Concat(references.Brands.Select(each => each.Uid)).ToHashSet();
        await LoadAsync().ConfigureAwait(true);
        if (Categories.FirstOrDefault(choice => choice.Uid is { } uid && !known.Contains(uid)) is { Uid: not null } madeCategory)
        {
            Category = madeCategory;
        }

        if (Brands.FirstOrDefault(choice => choice.Uid is { } uid && !known.Contains(uid)) is { Uid: not null } madeBrand)
        {
            Brand = madeBrand;
            Notify(nameof(Brand));
            Notify(nameof(SelectedBrandOption));
            NotifyEdited();
        }
    }

    private async Task<CategoriesPageViewModel?> OpenGroupEditorAsync()
    {
        if (!IsWriteAllowed || createGroupEditor?.Invoke() is not { } editor)
        {
            return null;
        }

        if (GroupEditor is not null)
        {
            CloseGroupEditor();
        }

        GroupEditor = editor;
        editor.PropertyChanged += OnGroupEditorChanged;
        await editor.LoadAsync().ConfigureAwait(true);
        return editor;
    }

    private void OnGroupEditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Once its dialog closes the editor has nothing left to show over the form; the fields it
        // fills while its dialog opens leave it be.
        if (e.PropertyName is nameof(CategoriesPageViewModel.IsEditorOpen) or nameof(CategoriesPageViewModel.IsBrandOpen)
            && GroupEditor is { IsEditorOpen: false, IsBrandOpen: false })
        {
            CloseGroupEditor();
            return;
        }

        NotifyGroupEditor();
    }

    private void NotifyGroupEditor()
    {
        Notify(nameof(GroupEditor));
        Notify(nameof(IsGroupEditorOpen));
        Notify(nameof(IsCategoryEditorOpen));
        Notify(nameof(IsBrandEditorOpen));
        NotifyDialog();
    }
}
