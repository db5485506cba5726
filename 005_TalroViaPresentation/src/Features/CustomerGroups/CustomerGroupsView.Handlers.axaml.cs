using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// Customer groups and the customers in them: a searchable list of groups, the members of
/// one open group, and the dialogs that edit, fill and archive a group.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed partial class CustomerGroupsView : UserControl, IPageViewLifecycle
{
    private readonly CustomerGroupsViewModel model;
    private CustomerGroupRowViewModel? opener;
    private bool attached;

    // A press on the restore control is recognised now; the activation that ends the
    // movement lands in the list afterwards and must not open the archived group
    // underneath it.
    private bool pressedOnRestore;

    // Which dialog round trips already ran, so focus is returned only when one has just
    // opened or just closed - never on every property change in between.
    private bool groupWasOpen;
    private bool editorWasOpen;
    private bool addWasOpen;
    private bool refusedWasOpen;
    private bool confirmWasOpen;
    private Control? editorOpenedFrom;

    /// <exception cref="ArgumentNullException"><paramref name="model"/> is null.</exception>
    public CustomerGroupsView(CustomerGroupsViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        InitializeComponent();

        this.model = model;
        DataContext = model;

        GroupsTable.ItemInvoked += OnGroupInvoked;
        MembersTable.ItemInvoked += OnMemberInvoked;
        GroupHeader.BackRequested += (_, _) => model.CloseGroup();
        MissingBackLink.Click += (_, _) => model.CloseGroup();

        // Direct and Bubble both reach this handler, so a click raised on any button inside the
        // view gets here.
        AddHandler(Button.ClickEvent, OnRestoreClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the page claim its shortcuts before the focused child control sees
        // the key.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);

        model.PropertyChanged += OnModelChanged;
        model.EditorOpened += OnEditorOpened;
        model.AddCustomersOpened += OnAddCustomersOpened;
        model.MembersFocusRequested += OnMembersFocusRequested;

        AttachedToVisualTree += (_, _) =>
        {
            // Attaching runs the load and the first focus only once, even if the view is attached
            // again.
            if (attached)
            {
                return;
            }
            attached = true;
            model.LoadAsync();
            // Background priority runs after layout, so the find box exists and can take focus.
            Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Background);
        };

        DetachedFromVisualTree += (_, _) =>
        {
            // Handlers come off before the model is disposed, so a late notification cannot reach
            // this view.
            model.PropertyChanged -= OnModelChanged;
            model.EditorOpened -= OnEditorOpened;
            model.AddCustomersOpened -= OnAddCustomersOpened;
            model.MembersFocusRequested -= OnMembersFocusRequested;
            model.Dispose();
        };
    }

    /// <inheritdoc />
    public void OnPageShown(bool firstTime)
    {
        // The first showing is handled when the view is attached; later ones take the
        // keyboard back, unless focus is already somewhere inside the page.
        if (firstTime)
        {
            return;
        }
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!IsKeyboardFocusWithin && model.IsListOpen && !model.IsAnyDialogOpen)
                {
                    FindBox.FocusInput();
                }
            },
            DispatcherPriority.Background);
    }

    /// <inheritdoc />
    public void OnPageHidden()
    {
    }

    private void OnGroupInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // If the press that ended in this invocation started on a restore button, the archived row
        // stays closed.
        if (e.Item is not CustomerGroupRowViewModel group || PointerIsOverRestore())
        {
            return;
        }
        opener = group;
        model.OpenGroupAsync(group.Uid);
    }

    private void OnMemberInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is GroupMemberRowViewModel member)
        {
            model.OpenAccount(member.Uid);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // This runs in the tunnel phase, before the list sees the press. A restore button is any
        // button whose Tag is a Guid, the same test OnRestoreClick uses.
        pressedOnRestore = e.Source is Visual visual
            && visual.FindAncestorOfType<Button>(includeSelf: true)?.Tag is Guid;
    }

    private bool PointerIsOverRestore()
    {
        // Reading the flag clears it, so one press can suppress at most one invocation.
        bool over = pressedOnRestore;
        pressedOnRestore = false;
        return over;
    }

    private void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Button button && button.Tag is Guid uid)
        {
            // Marking the click handled keeps it from bubbling further up as an ordinary button
            // click.
            e.Handled = true;
            model.RestoreAsync(uid);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Any key clears a pending restore press. A row invoked from the keyboard afterwards must
        // still open.
        pressedOnRestore = false;
        if (model.IsEditorOpen)
        {
            // While the leave question is showing, the save key is left to that question.
            if (model.PageKeys.Matches(SalesCommand.PageSave, e) && !model.LeaveQuestion.IsOpen)
            {
                e.Handled = true;
                model.SaveEditorAsync();
            }
            return;
        }

        if (model.IsAddCustomersOpen)
        {
            OnAddCustomersKeyDown(e);
            return;
        }

        if (model.IsArchiveRefusedOpen)
        {
            // Enter opens the customers that keep the group from being archived.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Return)
            {
                e.Handled = true;
                model.ShowBlockingCustomers();
            }
            return;
        }

        // The confirm dialog handles its own keys; the list shortcuts must not fire underneath it.
        if (model.IsArchiveConfirmOpen)
        {
            return;
        }

        if (model.IsListOpen)
        {
            if (model.PageKeys.Matches(SalesCommand.PageFind, e))
            {
                e.Handled = true;
                FindBox.FocusInput();
                return;
            }
            // Creating a group needs the right to manage groups.
            if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanManage)
            {
                e.Handled = true;
                editorOpenedFrom = NewGroupButton;
                model.BeginNewGroup();
            }
            return;
        }

        // Inside a group, Escape steps back to the list.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            model.CloseGroup();
        }
    }

    /// <summary>
    /// Only one dialog is open at a time. Anything that is neither the editor nor the picker is one
    /// of the archive dialogs.
    /// </summary>
    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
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

    private void OnAddCustomers(object? sender, RoutedEventArgs e) => model.BeginAddCustomersAsync();

    private void OnAddCancel(object? sender, RoutedEventArgs e) => model.CloseAddCustomers();

    private void OnAddSave(object? sender, RoutedEventArgs e) => model.SaveAddCustomersAsync();

    private void OnAddShowMore(object? sender, RoutedEventArgs e) => model.ShowMoreCandidatesAsync();

    private void OnCandidateTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual visual
            || visual.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext
                is not AddCandidateRowViewModel candidate)
        {
            return;
        }
        model.ToggleCandidate(candidate.Uid);
    }

    private void OnAddCustomersOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(
            () => AddFindBox.FocusInput(),
            DispatcherPriority.Loaded);

    /// <summary>
    /// Page-owned keys on the picker. Control+S saves; plain Space toggles the focused
    /// result; Down moves out of the find box into the list; Up from the first row
    /// returns to the find box.
    /// </summary>
    private void OnAddCustomersKeyDown(KeyEventArgs e)
    {
        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            model.SaveAddCustomersAsync();
            return;
        }
        // Keys with modifiers, other than save, are left to the picker's controls.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        bool onResult = e.Source is Visual source
            && source.FindAncestorOfType<ListBoxItem>(includeSelf: true) is not null;
        if (e.Key == Key.Space && onResult)
        {
            e.Handled = true;
            // The cursor can be -1 or past the end after the results change, so it is
            // range-checked before indexing.
            if (model.CandidateCursor >= 0
                && model.CandidateCursor < model.Candidates.Count)
            {
                model.ToggleCandidate(model.Candidates[model.CandidateCursor].Uid);
            }
        }
        else if (e.Key == Key.Down && !onResult && model.Candidates.Count > 0
            && IsInside(e.Source, AddFindBox))
        {
            e.Handled = true;
            // A cursor of -1 means no row yet and steps to row 0; a cursor of 3 resumes at row 3.
            FocusCandidate(Math.Clamp(model.CandidateCursor, 0, model.Candidates.Count - 1));
        }
        else if (e.Key == Key.Up && onResult && model.CandidateCursor <= 0)
        {
            e.Handled = true;
            AddFindBox.FocusInput();
        }
    }

    private static bool IsInside(object? source, Visual container) =>
        source is Visual visual && (ReferenceEquals(visual, container) || container.IsVisualAncestorOf(visual));

    /// <summary>
    /// Records the row being stepped to first and focuses it once layout has made it
    /// exist.
    /// </summary>
    private void FocusCandidate(int index)
    {
        // The cursor is set now. The container may exist only after layout, so focusing is
        // deferred, and an index that never gets a container is simply not focused.
        model.CandidateCursor = index;
        Dispatcher.UIThread.Post(
            () => CandidateList.ContainerFromIndex(index)?.Focus(),
            DispatcherPriority.Loaded);
    }

    private void OnEditorCancel(object? sender, RoutedEventArgs e) => model.RequestCloseEditor();

    private void OnEditorSave(object? sender, RoutedEventArgs e) => model.SaveEditorAsync();

    private void OnNewGroup(object? sender, RoutedEventArgs e)
    {
        editorOpenedFrom = NewGroupButton;
        model.BeginNewGroup();
    }

    private void OnEditGroup(object? sender, RoutedEventArgs e)
    {
        editorOpenedFrom = EditGroupButton;
        model.BeginEditGroup();
    }

    private void OnArchiveGroup(object? sender, RoutedEventArgs e) => model.BeginArchiveAsync();

    private void OnArchiveClose(object? sender, RoutedEventArgs e) => model.CloseArchiveDialog();

    private void OnArchiveConfirm(object? sender, RoutedEventArgs e) => model.ConfirmArchiveAsync();

    private void OnShowBlockingCustomers(object? sender, RoutedEventArgs e) =>
        model.ShowBlockingCustomers();

    private void OnEditorOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => NameBox.Focus(), DispatcherPriority.Loaded);

    private void OnMembersFocusRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(
            () =>
            {
                // With no members there is nothing to focus, and focus stays where it is.
                if (model.Members.Count > 0)
                {
                    MembersTable.FocusItem(model.Members[0]);
                }
            },
            DispatcherPriority.Loaded);

    /// <summary>
    /// Moves keyboard focus on the way in and out of a dialog. A dialog that opens above a
    /// focused control leaves the keyboard where it was, and a dialog that closes without
    /// giving that control focus back drops the keyboard to nothing.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only whole-model notifications (a null or empty property name) re-read the dialog flags.
        // Single-property changes never move focus, so the model must raise a whole-model
        // notification whenever a dialog or the group opens or closes.
        if (e.PropertyName is not (null or ""))
        {
            return;
        }
        bool group = model.IsGroupOpen;
        bool editor = model.IsEditorOpen;
        bool add = model.IsAddCustomersOpen;
        bool refused = model.IsArchiveRefusedOpen;
        bool confirm = model.IsArchiveConfirmOpen;

        if (group != groupWasOpen)
        {
            groupWasOpen = group;
            Dispatcher.UIThread.Post(
                () =>
                {
                    // One round trip per transition: the flag has to still be the one
                    // that ran this handler, or the deferred call is stale.
                    if (model.IsGroupOpen != group)
                    {
                        return;
                    }
                    if (group)
                    {
                        // With no group loaded (HasGroup false), the edit button is absent and the
                        // missing-group back link takes focus.
                        var back = model.HasGroup ? (Control)EditGroupButton : MissingBackLink;
                        back.Focus();
                        return;
                    }
                    // Focus returns to the row that opened the group; without one it falls back to
                    // the find box.
                    if (opener is not null)
                    {
                        GroupsTable.FocusItem(opener);
                        return;
                    }
                    FindBox.FocusInput();
                },
                DispatcherPriority.Background);
        }
        if (editor != editorWasOpen)
        {
            editorWasOpen = editor;
            if (!editor)
            {
                // The origin is captured now, so a later change to editorOpenedFrom cannot
                // redirect this deferred focus.
                var back = editorOpenedFrom;
                Dispatcher.UIThread.Post(() => back?.Focus(), DispatcherPriority.Loaded);
            }
        }
        if (add != addWasOpen)
        {
            addWasOpen = add;
            // If the group closed together with the picker, the group transition above places
            // focus instead.
            if (!add && model.IsGroupOpen)
            {
                // The add button may be hidden; the edit button is then the fallback.
                var back = AddCustomersButton.IsVisible ? (Control)AddCustomersButton : EditGroupButton;
                Dispatcher.UIThread.Post(() => back.Focus(), DispatcherPriority.Loaded);
            }
        }
        if (refused != refusedWasOpen)
        {
            refusedWasOpen = refused;
            if (refused)
            {
                Dispatcher.UIThread.Post(() => RefusedShowButton.Focus(), DispatcherPriority.Loaded);
            }
            else if (!model.IsEditorOpen)
            {
                Dispatcher.UIThread.Post(() => ArchiveGroupButton.Focus(), DispatcherPriority.Loaded);
            }
        }
        if (confirm != confirmWasOpen)
        {
            confirmWasOpen = confirm;
            if (confirm)
            {
                Dispatcher.UIThread.Post(() => ConfirmCancelButton.Focus(), DispatcherPriority.Loaded);
            }
            else if (model.IsGroupOpen && !model.IsEditorOpen)
            {
                Dispatcher.UIThread.Post(() => ArchiveGroupButton.Focus(), DispatcherPriority.Loaded);
            }
        }
    }
}
