/*
 * Connects the staff members page's keyboard shortcuts, button clicks and dialog focus to its view
 * model. When the DataContext changes, the view unhooks from the previous model and subscribes to
 * the new one's property and find-focus events. On each property change it compares the dialog
 * states with the ones it remembered, so focus moves into a dialog only when that dialog goes from
 * closed to open. Shortcuts and Enter are caught on the tunnel pass, before child controls see the
 * key, while Escape is caught on the bubble pass. Button handlers forward to the model, its open
 * person or its active tab, and pass any returned Task to ViewTasks.Observe.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.StaffManagement)]
public sealed partial class StaffMembersPageView : UserControl
{
    /// <summary>
    /// The model this view is subscribed to, kept apart from DataContext so the old instance can
    /// still be unsubscribed after DataContext has already changed.
    /// </summary>
    private StaffMembersPageViewModel? watched;
    /// <summary>
    /// Open states seen at the previous property change; with the current states they detect
    /// closed-to-open edges, so unrelated property changes do not pull focus back into an already
    /// open dialog.
    /// </summary>
    private bool newWasOpen;
    private bool handOverWasOpen;
    private bool archiveWasOpen;

    public StaffMembersPageView()
    {
        InitializeComponent();
        // Tunnel routing lets page shortcuts and hand-over Enter run before a focused TextBox can
        // consume the key, while bubble routing for Escape lets inner controls handle it first.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    private StaffMembersPageViewModel? Model => DataContext as StaffMembersPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (watched is not null)
        {
            // Without unsubscribing, a replaced model would keep raising events into this view and
            // moving its focus.
            watched.PropertyChanged -= OnModelChanged;
            watched.FindFocusRequested -= OnFindFocusRequested;
        }
        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.FindFocusRequested += OnFindFocusRequested;
        }
    }

    private static void Observe(Task running) => ViewTasks.Observe(running);

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }
        // When no person is open, both person dialogs count as closed.
        bool handOverOpen = model.Person?.IsHandOverOpen ?? false;
        bool archiveOpen = model.Person?.IsArchiveOpen ?? false;
        if (model.IsNewShown && !newWasOpen)
        {
            // Posted at Loaded priority so the newly shown dialog's controls are in the visual
            // tree before focus is attempted.
            Dispatcher.UIThread.Post(() => FocusInside(NewNameBox), DispatcherPriority.Loaded);
        }
        if (handOverOpen && !handOverWasOpen)
        {
            Dispatcher.UIThread.Post(() => FocusInside(HandOverPin), DispatcherPriority.Loaded);
        }
        if (archiveOpen && !archiveWasOpen)
        {
            Dispatcher.UIThread.Post(() => ArchiveKeep.Focus(), DispatcherPriority.Loaded);
        }
        // Recorded after the checks so the next change is compared against this state.
        newWasOpen = model.IsNewShown;
        handOverWasOpen = handOverOpen;
        archiveWasOpen = archiveOpen;
    }

    private static void FocusInside(Control control)
    {
        // The first TextBox in visual-tree order gets focus with its text selected, so typing
        // replaces it; without one, the container itself is focused.
        var first = control.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (first is not null)
        {
            first.Focus();
            first.SelectAll();
        }
        else
        {
            control.Focus();
        }
    }

    private void OnFindFocusRequested(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), DispatcherPriority.Loaded);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }
        // Find and New only act on the list view with no dialog open; otherwise the key keeps
        // routing to other handlers.
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageFind, e)
            && model.ShowsList && !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            ListBar.FocusSearch();
            return;
        }
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageNew, e)
            && model is { ShowsList: true, CanAdd: true } && !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            model.BeginNew();
            return;
        }
        // Save is claimed in every state, and the model's SaveAsync receives it.
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(model.SaveAsync());
            return;
        }
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            var person = model.Person;
            if (person?.IsHandOverOpen is true)
            {
                var focused = e.Source as Avalonia.Visual;
                // FindAncestorOfType with true includes the source itself, so Enter on a Button,
                // or inside one, is left for that button to act on instead of submitting the
                // hand-over.
                if (focused?.FindAncestorOfType<Button>(true) is null)
                {
                    e.Handled = true;
                    Observe(person.SubmitHandOverAsync());
                }
            }
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // An Escape already handled by a child control or by the tunnel handler is left alone, as
        // is Escape with any modifier.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model)
        {
            return;
        }
        // Marked handled only when the model reports that Escape did something, so an unused
        // Escape keeps bubbling to outer handlers.
        e.Handled = model.Escape();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnNew(object? sender, RoutedEventArgs e) => Model?.BeginNew();
    private void OnCancelNew(object? sender, RoutedEventArgs e) => Model?.RequestCloseNew();
    private void OnSaveNew(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SaveNewAsync());
        }
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is StaffMemberRowViewModel row)
        {
            // Opens the invoked row by its Uid; items that are not staff rows are ignored.
            Observe(model.OpenPersonAsync(row.Uid));
        }
    }

    private void OnPersonBack(object? sender, RoutedEventArgs e)
        => Model?.RequestClosePerson();
    private void OnPersonCancel(object? sender, RoutedEventArgs e)
        => Model?.Person?.Discard();
    private void OnPersonSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person)
        {
            Observe(person.SaveAsync());
        }
    }
    private void OnTabCancel(object? sender, RoutedEventArgs e) => Model?.ActiveTab?.Discard();
    private void OnTabSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.ActiveTab is { } tab)
        {
            Observe(tab.SaveAsync());
        }
    }
    private void OnBeginArchive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.BeginArchiveAsync());
        }
    }
    private void OnArchiveKeep(object? sender, RoutedEventArgs e) => Model?.Person?.KeepPerson();
    private void OnArchiveConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person)
        {
            Observe(person.ConfirmArchiveAsync());
        }
    }
    private void OnGiveAccess(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginGiveAccess();
    private void OnChoosePin(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(
            Model.Person.IsGivingAccess
                ? StaffHandOverMode.GiveAccess
                : StaffHandOverMode.Reset);
    private void OnResetPin(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(StaffHandOverMode.Reset);
    private void OnUnlockAndReset(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(StaffHandOverMode.UnlockAndReset);
    private void OnUnlock(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person)
        {
            Observe(person.UnlockAsync());
        }
    }
    private void OnHandOverCancel(object? sender, RoutedEventArgs e)
        => Model?.Person?.CancelHandOver();
    private void OnHandOverSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person)
        {
            Observe(person.SubmitHandOverAsync());
        }
    }
}
