/*
 * Code-behind for the customer groups page, which routes key, tap and button events to the view
 * model in model and puts focus back when the page returns. Key handling checks the view model's
 * open layers in a fixed order: editor, add-customers, archive-refused, archive-confirm, then
 * list, else group detail. The first open layer takes the keys and returns, so lower layers never
 * see them. Focus moves are posted to the UI dispatcher so they run after pending layout work. The
 * pressedOnRestore flag is read and cleared by the next group invocation, and cleared by every key
 * press.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// Customer groups — the discount-bearing tiers a customer belongs to: the list, one
/// group and its active members, its editor modal, the add-customers modal and the
/// archive dialog. Edition-gated; operations-gated.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerGroups)]
public sealed partial class CustomerGroupsView : UserControl, IPageViewLifecycle
{
    private readonly CustomerGroupsViewModel model;
    /// <summary>
    /// Set to the row whose invocation opened the current group.
    /// </summary>
    private CustomerGroupRowViewModel? opener;
    private bool attached;
    private bool pressedOnRestore;
    /// <summary>
    /// Read by OnPageShown to choose where focus returns, after a still-attached editor opener and
    /// the add, refused and confirm flags.
    /// </summary>
    private bool groupWasOpen;
    private bool editorWasOpen;
    private bool addWasOpen;
    private bool refusedWasOpen;
    private bool confirmWasOpen;
    /// <summary>
    /// Takes precedence on return, but only while it is still in the visual tree.
    /// </summary>
    private Control? editorOpenedFrom;

    public void OnPageShown(bool firstTime)
    {
        // The first showing leaves focus alone; only a return to the page restores it.
        if (firstTime)
        {
            return;
        }

        // Background priority lets pending higher-priority dispatcher work finish before focus
        // moves.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A control detached from the tree cannot take focus, so the chain falls through to
            // the next case.
            if (editorOpenedFrom is not null && editorOpenedFrom.IsAttachedToVisualTree())
            {
                editorOpenedFrom.Focus();
            }
            else if (addWasOpen)
            {
                AddFindBox.FocusInput();
            }
            else if (refusedWasOpen)
            {
                RefusedPanel.Focus();
            }
            else if (confirmWasOpen)
            {
                ConfirmPanel.Focus();
            }
            else if (groupWasOpen)
            {
                GroupHeader.Focus();
            }
            else
            {
                // No dialog or group was open, so focus goes to the list's find box.
                FindBox.FocusInput();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    public void OnPageHidden()
    {
    }

    private void OnGroupInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // A press recorded on the restore control suppresses opening the group, so restoring a row
        // does not also open it.
        if (e.Item is not CustomerGroupRowViewModel item || PointerIsOverRestore())
        {
            return;
        }

        opener = item;
        _ = model.OpenGroupAsync(item.Uid);
    }

    private void OnMemberInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is GroupMemberRowViewModel member)
        {
            model.OpenAccount(member.Uid);
        }
    }

    private bool PointerIsOverRestore()
    {
        // Read-then-clear makes the flag answer exactly once.
        bool over = pressedOnRestore;
        pressedOnRestore = false;
        return over;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Every key press clears the flag, so a stale press never suppresses a keyboard
        // invocation.
        pressedOnRestore = false;

        if (model.IsEditorOpen)
        {
            // The save key saves the form wherever focus is. A question about leaving
            // owns the keyboard while it is open.
            if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e) && !model.LeaveQuestion.IsOpen)
            {
                e.Handled = true;
                _ = model.SaveEditorAsync();
            }
            // Every other key stays with the editor's own controls; nothing below runs while it is
            // open.
            return;
        }

        if (model.IsAddCustomersOpen)
        {
            OnAddCustomersKeyDown(e);
            return;
        }

        if (model.IsArchiveRefusedOpen)
        {
            // Enter shows the blocking customers.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter)
            {
                e.Handled = true;
                model.ShowBlockingCustomers();
            }
            return;
        }

        if (model.IsArchiveConfirmOpen)
        {
            // The confirm dialog keeps all keys to itself; the page intercepts none.
            return;
        }

        if (model.IsListOpen)
        {
            if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageFind, e))
            {
                e.Handled = true;
                FindBox.FocusInput();
            }
            else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.AdditionalField, e) && model.CanManage)
            {
                // New group.
                e.Handled = true;
                model.BeginNewGroup();
            }
            return;
        }

        // Reached only with no dialog and no list, that is, with a group open; Escape returns to
        // the list.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            model.CloseGroup();
        }
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        // The editor is checked first, then add-customers; any other open dialog is treated as the
        // archive dialog.
        if (model.IsEditorOpen)
        {
            model.RequestCloseEditor();
        }
        else if (model.IsAddCustomersOpen)
        {
            model.CloseAddCustomers();
        }
        else
        {
            model.CloseArchiveDialog();
        }
    }

    private void OnAddCustomers(object? sender, RoutedEventArgs e) => _ = model.BeginAddCustomersAsync();

    private void OnAddCancel(object? sender, RoutedEventArgs e) => model.CloseAddCustomers();

    private void OnAddSave(object? sender, RoutedEventArgs e) => model.SaveAddCustomersAsync();

    private void OnAddShowMore(object? sender, RoutedEventArgs e) => _ = model.ShowMoreCandidatesAsync();

    private void OnCandidateTapped(object? sender, TappedEventArgs e)
    {
        // Walks up from the tapped visual, itself included, to its ListBoxItem; taps outside a
        // candidate row do nothing.
        if (e.Source is not Visual source ||
            source.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not AddCandidateRowViewModel item)
        {
            return;
        }

        model.ToggleCandidate(item.Uid);
    }

    /// <summary>
    /// Loaded priority waits until the modal's content exists before focusing its find box.
    /// </summary>
    private void OnAddCustomersOpened(object? sender, System.EventArgs e) =>
        Dispatcher.UIThread.Post(AddFindBox.FocusInput, DispatcherPriority.Loaded);

    /// <summary>
    /// The keys of the add-customers modal. Space toggles the current candidate — but
    /// only while one has keyboard focus, because a find-box Space is a space in the
    /// search. The save key saves the selected candidates, wherever focus is.
    /// </summary>
    private void OnAddCustomersKeyDown(KeyEventArgs e)
    {
        // The save key is matched before the modifier check, so a save chord with modifiers still
        // works.
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e))
        {
            e.Handled = true;
            model.SaveAddCustomersAsync();
            return;
        }

        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        bool onCandidate = e.Source is Visual v && v.FindAncestorOfType<ListBoxItem>(true) is not null;

        if (e.Key == Key.Space && onCandidate)
        {
            e.Handled = true;
            // Binds the cursor only when non-negative and below the count: cursor -1, or 5 with 5
            // candidates, toggles nothing. The Space is still handled.
            if (model.CandidateCursor is >= 0 and var at && at < model.Candidates.Count)
            {
                model.ToggleCandidate(model.Candidates[at].Uid);
            }
        }
        else if (e.Key == Key.Down && !onCandidate && model.Candidates.Count > 0 &&
                 IsInside(e.Source, AddFindBox))
        {
            e.Handled = true;
            FocusCandidate(System.Math.Max(0, model.CandidateCursor));
        }
        else if (e.Key == Key.Up && onCandidate && model.CandidateCursor <= 0)
        {
            e.Handled = true;
            AddFindBox.FocusInput();
        }
    }

    /// <summary>
    /// The container itself counts as inside.
    /// </summary>
    private static bool IsInside(object? source, Visual container) =>
        source is Visual v && (ReferenceEquals(v, container) || container.IsVisualAncestorOf(v));

    /// <summary>
    /// Focuses a candidate row by its index, scrolling it into view first when it has
    /// no container yet.
    /// </summary>
    private void FocusCandidate(int index)
    {
        // The cursor is set before the posted focus, so an immediate Space toggles the intended
        // row.
        model.CandidateCursor = index;
        Dispatcher.UIThread.Post(() =>
        {
            var container = CandidatesTable.ContainerForItem(model.Candidates[index]);
            // Focus returns false when the control cannot take it, and that case also falls to the
            // scroll path.
            if (container is not null && container.Focus())
            {
                return;
            }

            // The row is scrolled into view and its container looked up again. If there is still
            // none, nothing is focused.
            CandidatesTable.ScrollIntoView(model.Candidates[index]);
            if (CandidatesTable.ContainerForItem(model.Candidates[index]) is { } shown)
            {
                shown.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnEditorCancel(object? sender, RoutedEventArgs e) => model.RequestCloseEditor();

    private void OnEditorSave(object? sender, RoutedEventArgs e) => _ = model.SaveEditorAsync();

    private void OnArchiveGroup(object? sender, RoutedEventArgs e) => _ = model.BeginArchiveAsync();

    private void OnArchiveClose(object? sender, RoutedEventArgs e) => model.CloseArchiveDialog();

    private void OnArchiveConfirm(object? sender, RoutedEventArgs e) => _ = model.ConfirmArchiveAsync();

    private void OnShowBlockingCustomers(object? sender, RoutedEventArgs e) => model.ShowBlockingCustomers();

    /// <summary>Reading a group focuses its first active member for the arrow keys.</summary>
    private void OnMembersFocusRequested(object? sender, System.EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // An empty group leaves focus where it is.
            if (model.Members.Count > 0)
            {
                MembersTable.FocusItem(model.Members[0]);
            }
        }, DispatcherPriority.Loaded);
}
