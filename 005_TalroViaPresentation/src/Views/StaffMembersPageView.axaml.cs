/*
 * Code-behind for the staff page, forwarding button, row and key events to the page view model
 * held in DataContext. Handlers starting async work pass the returned task to Observe rather than
 * awaiting it, so the event handler returns at once. Person-level actions go through Model.Person
 * and tab-level Save and Cancel through Model.ActiveTab, so each does nothing while that part is
 * null. Escape is routed to the view model, which reports whether it consumed the key.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Staff list page. Opening one person turns the screen into a page
/// about them: Back at top left, the person as the title, Save to the
/// right, then Basic info, Access and Activity as its tabs.
/// </summary>
[EditionFeature(Feature.WorkforceLocal)]
public sealed partial class StaffMembersPageView : UserControl
{
    private StaffMembersPageViewModel? watched;
    private bool newWasOpen;
    private bool handOverWasOpen;
    private bool archiveWasOpen;

    /// <summary>
    /// Null whenever DataContext holds anything other than the staff page view model, which turns
    /// each handler that uses it into a no-op.
    /// </summary>
    private StaffMembersPageViewModel? Model => DataContext as StaffMembersPageViewModel;

    /// <summary>
    /// Hands the task to ViewTasks.Observe with a fixed path label.
    /// </summary>
    private static void Observe(Task running)
        => ViewTasks.Observe(running, "/_/src/Presentation/Features/StaffAdmin/StaffMembersPageView.axaml.cs");

    /// <summary>
    /// Focusing is posted at Loaded priority, not done inline.
    /// </summary>
    private void OnFindFocusRequested(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), DispatcherPriority.Loaded);

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a bare Escape that no inner control has already handled gets here; Escape with any
        // modifier is ignored.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None || Model is not { } model)
            return;
        // Handled is set only when Escape reports true, so an Escape with nothing to close keeps
        // bubbling to ancestors.
        e.Handled = model.Escape();
    }

    /// <summary>
    /// Reuses the Escape path for the dismiss button and ignores whether it closed anything.
    /// </summary>
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();
    private void OnNew(object? sender, RoutedEventArgs e) => Model?.BeginNew();
    private void OnCancelNew(object? sender, RoutedEventArgs e) => Model?.RequestCloseNew();
    private void OnSaveNew(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.SaveNewAsync());
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is StaffMemberRowViewModel row)
            Observe(model.OpenPersonAsync(row.Uid));
    }

    /// <summary>
    /// Back only requests closing; Cancel below discards the person's edits directly.
    /// </summary>
    private void OnPersonBack(object? sender, RoutedEventArgs e) => Model?.RequestClosePerson();
    private void OnPersonCancel(object? sender, RoutedEventArgs e) => Model?.Person?.Discard();

    private void OnPersonSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person) Observe(person.SaveAsync());
    }

    private void OnTabCancel(object? sender, RoutedEventArgs e) => Model?.ActiveTab?.Discard();

    private void OnTabSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.ActiveTab is { } tab) Observe(tab.SaveAsync());
    }

    private void OnBeginArchive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.BeginArchiveAsync());
    }

    private void OnArchiveKeep(object? sender, RoutedEventArgs e) => Model?.Person?.KeepPerson();

    private void OnArchiveConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person) Observe(person.ConfirmArchiveAsync());
    }

    private void OnGiveAccess(object? sender, RoutedEventArgs e) => Model?.Person?.BeginGiveAccess();

    /// <summary>
    /// Create applies while IsGivingAccess is true, for example after OnGiveAccess; otherwise
    /// Reset.
    /// </summary>
    private void OnChoosePin(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(Model.Person.IsGivingAccess
            ? Presentation.ViewModels.StaffHandOverMode.Create
            : Presentation.ViewModels.StaffHandOverMode.Reset);

    private void OnResetPin(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(Presentation.ViewModels.StaffHandOverMode.Reset);

    private void OnUnlockAndReset(object? sender, RoutedEventArgs e)
        => Model?.Person?.BeginHandOver(Presentation.ViewModels.StaffHandOverMode.UnlockAndReset);

    private void OnUnlock(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person) Observe(person.UnlockAsync());
    }

    private void OnHandOverCancel(object? sender, RoutedEventArgs e) => Model?.Person?.CancelHandOver();

    private void OnHandOverSave(object? sender, RoutedEventArgs e)
    {
        if (Model?.Person is { } person) Observe(person.SubmitHandOverAsync());
    }

    /// <summary>
    /// Gives focus to HandOverPin through FocusInside.
    /// </summary>
    private void FocusHandOverPin() => FocusInside(HandOverPin);
}
