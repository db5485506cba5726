/*
 * Drives the delete-from-library dialog. OpenDelete copies the ticked selection into deleteUids,
 * deleteCount and deleteOptions and creates a new deleteKey. The user must tick the
 * acknowledgement before ConfirmDeleteAsync sends one DeleteLibraryItemsRequest on a worker
 * thread. BeginWarmDelete and EndWarmDelete let the dialog be shown before it is open. A guard
 * refusal or any verdict closes the dialog and drops the key, and a deletion or an empty deletion
 * also clears the selection and reloads the library with the filters reset. While the request
 * runs, deleteBusy blocks cancelling and a second confirm.
 */
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.Library;

public sealed partial class CatalogueLibraryPageViewModel
{
    public bool IsDeleteOpen => isDeleteOpen;
    public bool IsDeleteBusy => deleteBusy;
    /// <summary>
    /// True during the warm-up as well as while open. Only isDeleteOpen counts toward
    /// IsAnyDialogOpen, so a warming dialog blocks nothing else on the page.
    /// </summary>
    public bool ShowsDeleteDialog => isDeleteOpen || warmingDelete;

    /// <summary>
    /// Returns false when the dialog is already open or warming, so a caller that pairs this with
    /// EndWarmDelete only ends a warm-up it started itself.
    /// </summary>
    public bool BeginWarmDelete()
    {
        if (isDeleteOpen || warmingDelete)
        {
            return false;
        }
        warmingDelete = true;
        Notify(nameof(ShowsDeleteDialog));
        return true;
    }

    public void EndWarmDelete()
    {
        if (!warmingDelete)
        {
            return;
        }
        warmingDelete = false;
        Notify(nameof(ShowsDeleteDialog));
    }

    /// <summary>
    /// OpenDelete resets this to false each time, so every opening needs a fresh acknowledgement.
    /// Changing it re-evaluates CanConfirmDelete.
    /// </summary>
    public bool IsDeleteAcknowledged
    {
        get => deleteAcknowledged;
        set
        {
            if (deleteAcknowledged == value)
            {
                return;
            }
            deleteAcknowledged = value;
            Notify(nameof(IsDeleteAcknowledged));
            Notify(nameof(CanConfirmDelete));
        }
    }

    /// <summary>
    /// Example: acknowledged, 3 rows held and no delete running gives true. A deleteCount of 0
    /// keeps Confirm off even when acknowledged.
    /// </summary>
    public bool CanConfirmDelete => deleteAcknowledged && !deleteBusy && deleteCount > 0;

    public string DeleteTitle => services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteTitle,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = services.Formatter.Count(deleteCount) });

    /// <summary>Per option only on a family row; silent where every chosen row is plain.</summary>
    public string DeleteIntro => deleteOptions <= 0
        ? services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteIntro, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = services.Formatter.Count(deleteCount) })
        : services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteIntroOptions, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = services.Formatter.Count(deleteCount),
            ["options"] = services.Formatter.Count(deleteOptions),
        });

    public string DeleteConfirm => services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteConfirm,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = services.Formatter.Count(deleteCount) });

    /// <summary>
    /// Computes nothing itself. It re-announces the three count-bearing texts so bindings read them
    /// again after OpenDelete changes the counts or Resolve changes the language.
    /// </summary>
    private void ResolveDelete()
    {
        Notify(nameof(DeleteTitle));
        Notify(nameof(DeleteIntro));
        Notify(nameof(DeleteConfirm));
    }

    /// <summary>
    /// Every guard must pass: page ready, no dialog open, no delete, selection or add running, at
    /// least one item held, and the delete permission. If any check fails, nothing happens and
    /// nothing is shown.
    /// </summary>
    public void OpenDelete()
    {
        if (!IsReady || isDeleteOpen || isAddAllOpen || deleteBusy || selecting || IsAddRunning || selection.Count == 0
            || !services.CanDeleteItems())
        {
            return;
        }

        // The collection expression builds a new list, so items ticked while the dialog is open
        // are not part of this delete.
        deleteUids = [.. selection.Keys];
        deleteCount = deleteUids.Count;
        // The options of the ticked families, counted apart.
        deleteOptions = selection.Values.Where(each => each.Item.IsFamily).Sum(each => each.AvailableOptions);
        // One key per opening. ConfirmDeleteAsync refuses to run without it, and every path that
        // closes the dialog sets it back to null.
        deleteKey = Guid.NewGuid();
        deleteAcknowledged = false;
        isDeleteOpen = true;
        Notify(nameof(IsDeleteAcknowledged));
        Notify(nameof(CanConfirmDelete));
        ResolveDelete();
        Notify(nameof(IsDeleteOpen));
        Notify(nameof(ShowsDeleteDialog));
        NotifyDialogs();
    }

    public void CancelDelete()
    {
        // Ignored while the request runs, so the dialog cannot be closed under a running delete.
        if (!isDeleteOpen || deleteBusy)
        {
            return;
        }
        isDeleteOpen = false;
        deleteKey = null;
        Notify(nameof(IsDeleteOpen));
        Notify(nameof(ShowsDeleteDialog));
        NotifyDialogs();
    }

    public async Task ConfirmDeleteAsync(CancellationToken cancellationToken = default)
    {
        // Re-checks acknowledgement, busy state and count, and needs the key set by OpenDelete. A
        // dialog closed in the meantime has no key and does nothing.
        if (!CanConfirmDelete || deleteKey is not { } key)
        {
            return;
        }

        // Set before the first await, so a second click during the request fails CanConfirmDelete.
        deleteBusy = true;
        Notify(nameof(IsDeleteBusy));
        Notify(nameof(CanConfirmDelete));
        try
        {
            // Either Dispose, through the lifetime token, or the caller's token cancels the
            // delete.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            var request = new DeleteLibraryItemsRequest(deleteUids, key, FilterWords());
            // The call runs on a worker. ConfigureAwait(true) resumes on the captured context,
            // where the view-model state is changed.
            var delivered = await Task.Run(() => services.DeleteItems(request, linked.Token), linked.Token).ConfigureAwait(true);

            // A guard refusal, or an executed call with no result, closes the dialog and shows the
            // refusal text. The selection stays ticked.
            if (delivered.Verdict != GuardVerdict.Executed || delivered.Result is null)
            {
                isDeleteOpen = false;
                deleteKey = null;
                services.Notifier.Danger(RefusalOf(delivered.Verdict));
                return;
            }

            var outcome = delivered.Result;
            switch (outcome.Verdict)
            {
                case DeleteLibraryVerdict.NothingDeleted:
                    isDeleteOpen = false;
                    deleteKey = null;
                    services.Notifier.Info(services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteNothing));
                    ClearSelection();
                    await RefreshAfterChangeAsync(linked.Token).ConfigureAwait(true);
                    break;
                // Not the main computer: the page switches to the client note and the selection is
                // left as it was.
                case DeleteLibraryVerdict.NotMainComputer:
                    isDeleteOpen = false;
                    deleteKey = null;
                    SetState(LibraryPageState.ClientComputer);
                    break;
                case DeleteLibraryVerdict.Deleted:
                // Deleted, and any verdict not listed above, are reported as a deletion.
                default:
                    isDeleteOpen = false;
                    deleteKey = null;
                    await ApplyDeletedAsync(outcome, linked.Token).ConfigureAwait(true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // After a failure the dialog stays open with its key, so Confirm can be tried again
            // and sends the same key. A cancellation leaves the dialog open in the same way.
            services.Notifier.Danger(services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteNotDone));
        }
        finally
        {
            // Runs on every path, including the early return after a refusal, so busy always
            // clears and the closed or open state is announced.
            deleteBusy = false;
            Notify(nameof(IsDeleteBusy));
            Notify(nameof(CanConfirmDelete));
            Notify(nameof(IsDeleteOpen));
            Notify(nameof(ShowsDeleteDialog));
            NotifyDialogs();
        }
    }

    /// <summary>
    /// Builds one toast from the done text, adds the kept note when Kept is above 0 and the removed
    /// note when SourcesRemoved is above 0, with the parts joined by spaces. Example: 5 deleted, 2
    /// kept and no sources removed give the done text for 5 followed by the kept note for 2.
    /// </summary>
    private async Task ApplyDeletedAsync(DeleteLibraryItemsOutcome outcome, CancellationToken cancellationToken)
    {
        var name = services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteDone,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = services.Formatter.Count(outcome.Deleted) });
        if (outcome.Kept > 0)
        {
            name = $"{name} {services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteKeptNote, new Dictionary<string, string>(StringComparer.Ordinal) { ["kept"] = services.Formatter.Count(outcome.Kept) })}";
        }
        if (outcome.SourcesRemoved > 0)
        {
            name = $"{name} {services.Localiser.Text(CatalogueLibraryPageStringKeys.DeleteRemovedNote)}";
        }
        services.Notifier.Info(name);
        ClearSelection();
        await RefreshAfterChangeAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Readable summary of the current filters, sent with the delete. It takes the trimmed search
    /// text, the source label, and the categories and brands each joined by ", ", drops empty parts
    /// and joins the rest with spaces. Example: search " tea ", source "Main", no categories,
    /// brands X and Y gives "tea Main X, Y".
    /// </summary>
    private string FilterWords()
    {
        return string.Join(' ', new[]
        {
            searchText.Trim(), selectedSource?.Label ?? string.Empty, string.Join(", ", chosenCategories), string.Join(", ", chosenBrands),
        }.Where(part => part.Length > 0));
    }
}
