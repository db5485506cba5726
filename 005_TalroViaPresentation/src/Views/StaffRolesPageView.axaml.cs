/*
 * Turns keyboard shortcuts and button clicks on the staff roles page into calls on its
 * StaffRolesPageViewModel. Which action a shortcut runs depends on the model's state: whether a
 * role or the list is shown, which dialogs are open, and what can currently be saved. Escape is
 * dealt with in a separate handler that only acts once nothing else has taken the key. Async model
 * operations are passed to Observe rather than awaited, so every handler returns at once.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The staff roles page: the list of roles with their limits, and the editor for one role.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffRolesAndPermissions)]
public sealed partial class StaffRolesPageView : UserControl
{
    private StaffRolesPageViewModel? watched;
    private bool newWasOpen;

    /// <summary>
    /// Null whenever DataContext is not this page's model; every handler then does nothing.
    /// </summary>
    private StaffRolesPageViewModel? Model => DataContext as StaffRolesPageViewModel;

    /// <summary>
    /// Hands the task to ViewTasks.Observe instead of awaiting it, so the event handler does not
    /// wait for the operation to finish.
    /// </summary>
    private static void Observe(Task running) =>
        ViewTasks.Observe(running);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // Find moves focus to the permission search only when a role is open, no dialog covers it
        // and the editor's first tab (index 0) is selected; otherwise this branch does nothing.
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageFind, e)
            && model is { IsRole: true, IsAnyDialogOpen: false }
            && model.Role is { SelectedTab: 0 })
        {
            e.Handled = true;
            PermissionFind.FocusInput();
        }
        else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e))
        {
            // Save is marked handled even when no branch below runs. The branches are checked in
            // order: the new-role dialog first, then the role editor, then the list's limits.
            e.Handled = true;
            if (model.IsNewOpen) Observe(model.MakeRoleAsync());
            else if (model is { IsRole: true, IsAnyDialogOpen: false, CanSaveRole: true }) model.BeginSave();
            else if (model is { IsList: true, ShowsLimitsSave: true, CanSaveLimits: true, IsAnyDialogOpen: false })
                Observe(model.SaveLimitsAsync());
        }
        else if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageNew, e)
            && model is { IsList: true, ShowsNewRole: true, IsAnyDialogOpen: false })
        {
            e.Handled = true;
            model.BeginNew();
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && !BelongsToFocus(e))
        {
            if (model.IsSaveOpen)
            {
                e.Handled = true;
                Observe(model.ConfirmSaveAsync());
            }
            else if (model.IsInUseOpen)
            {
                e.Handled = true;
                model.CloseDialog();
            }
        }
    }

    // Escape is left to the page model once nothing below has handled it.
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model) return;

        // Handled takes the model's answer, so an Escape the model declines keeps bubbling.
        e.Handled = model.Escape();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.CloseDialog();
    private void OnCloseDialog(object? sender, RoutedEventArgs e) => Model?.CloseDialog();

    private void OnConfirmSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ConfirmSaveAsync());
    }

    private void OnConfirmArchive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ConfirmArchiveAsync());
    }

    private void OnMakeRole(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.MakeRoleAsync());
    }

    private void OnNewRole(object? sender, RoutedEventArgs e) => Model?.BeginNew();

    private void OnSaveLimits(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.SaveLimitsAsync());
    }

    private void OnRoleInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Invoked items that are not StaffRoleRow are ignored.
        if (Model is { } model && e.Item is StaffRoleRow row) model.OpenRole(row.Uid);
    }

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.RequestBack();
    private void OnArchive(object? sender, RoutedEventArgs e) => Model?.BeginArchive();
    private void OnUndo(object? sender, RoutedEventArgs e) => Model?.UndoRole();
    /// <summary>
    /// Does nothing when no role editor is open, because Role is null.
    /// </summary>
    private void OnPermissionFindCommitted(object? sender, RoutedEventArgs e) => Model?.Role?.CommitSearch();
    private void OnSaveRole(object? sender, RoutedEventArgs e) => Model?.BeginSave();
}
