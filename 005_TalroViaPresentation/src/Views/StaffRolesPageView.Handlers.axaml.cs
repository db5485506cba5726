/*
 * Routes keyboard shortcuts, button clicks and table invocations from the staff roles page to its
 * view model, and moves focus to the new-role name box when the New dialog opens. The constructor
 * registers a tunneling key handler, which sees page shortcuts before any focused child control,
 * and a bubbling handler that only sees an Escape that no child has handled. Whenever DataContext
 * changes, the view moves its PropertyChanged subscription to the new model. Async model
 * operations are started and passed to ViewTasks.Observe instead of being awaited.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>Code behind only plumbs screen keys and dialog context. Every
/// decision belongs to the page view model.</summary>
[EditionFeature(Feature.Staff)]
public sealed partial class StaffRolesPageView : UserControl
{
    /// <summary>
    /// The model currently subscribed to, kept so the handler can be detached when DataContext
    /// changes; otherwise a replaced model would keep calling into this view.
    /// </summary>
    ViewModels.StaffRolesPageViewModel? watched;
    /// <summary>
    /// Last seen IsNewOpen, so focus moves only when the dialog goes from closed to open, not on
    /// every later property change while it stays open.
    /// </summary>
    bool newWasOpen;

    public StaffRolesPageView()
    {
        InitializeComponent();
        // Tunneling runs before the focused control gets the key, so page shortcuts still work
        // while a text box has focus.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Bubbling runs after children had their chance, so an Escape they consumed never reaches
        // the model.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    ViewModels.StaffRolesPageViewModel? Model => DataContext as ViewModels.StaffRolesPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
        }
        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
        }
    }

    static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running);

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }
        if (model.IsNewOpen && !newWasOpen)
        {
            // Posting at Loaded priority defers the focus call until the opened dialog's box has
            // been laid out.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => NewNameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        }
        newWasOpen = model.IsNewOpen;
    }

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }
        // The edit key opens the permission search while editing a role.
        if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageFind, e)
            && model is { IsRole: true, IsAnyDialogOpen: false, Role.SelectedTab: 0 })
        {
            e.Handled = true;
            PermissionFind.FocusInput();
            return;
        }
        // The save key saves the open role, an open New role dialog, or limits.
        if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageSave, e))
        {
            // Marked handled even when no branch below applies, so the save key never reaches
            // child controls on this page.
            e.Handled = true;
            // The New dialog is checked first, so while it is open the save key creates the new
            // role rather than saving the role behind it.
            if (model.IsNewOpen)
            {
                Observe(model.MakeRoleAsync());
            }
            else if (model.IsRole && !model.IsAnyDialogOpen && model.CanSaveRole)
            {
                model.BeginSave();
            }
            else if (model is { IsList: true, ShowsLimitsSave: true, CanSaveLimits: true }
                && !model.IsAnyDialogOpen)
            {
                Observe(model.SaveLimitsAsync());
            }
            return;
        }
        if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageNew, e)
            && model is { IsList: true, ShowsNewRole: true, IsAnyDialogOpen: false })
        {
            e.Handled = true;
            model.BeginNew();
            return;
        }
        // Enter confirms the top dialog unless a focused control owns the Enter.
        if (e.Key is Key.Enter && e.KeyModifiers is KeyModifiers.None && !BelongsToFocus(e))
        {
            // A pending save confirmation takes precedence over the in-use notice; with neither
            // open, Enter stays unhandled.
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

    /// <summary>
    /// True when the key came from a Button or CheckBox or from inside one (the element itself
    /// counts), since those controls act on Enter themselves.
    /// </summary>
    static bool BelongsToFocus(KeyEventArgs e) =>
        e.Source is Visual visual
        && (visual.FindAncestorOfType<Button>(true) is not null
            || visual.FindAncestorOfType<CheckBox>(true) is not null);

    void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model)
        {
            return;
        }
        // Takes the model's answer, so an Escape the model does not use keeps bubbling to
        // enclosing views.
        e.Handled = model.Escape();
    }

    void OnDismiss(object? sender, RoutedEventArgs e) => Model?.CloseDialog();

    void OnCloseDialog(object? sender, RoutedEventArgs e) => Model?.CloseDialog();

    void OnConfirmSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ConfirmSaveAsync());
        }
    }

    void OnConfirmArchive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ConfirmArchiveAsync());
        }
    }

    void OnMakeRole(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.MakeRoleAsync());
        }
    }

    void OnNewRole(object? sender, RoutedEventArgs e) => Model?.BeginNew();

    void OnSaveLimits(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SaveLimitsAsync());
        }
    }

    void OnRoleInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Items that are not StaffRoleRow are ignored.
        if (Model is { } model && e.Item is ViewModels.StaffRoleRow row)
        {
            model.OpenRole(row.Uid);
        }
    }

    void OnBack(object? sender, RoutedEventArgs e) => Model?.RequestBack();

    void OnArchive(object? sender, RoutedEventArgs e) => Model?.BeginArchive();

    void OnUndo(object? sender, RoutedEventArgs e) => Model?.UndoRole();

    void OnPermissionFindCommitted(object? sender, RoutedEventArgs e) =>
        Model?.Role?.CommitSearch();

    void OnSaveRole(object? sender, RoutedEventArgs e) => Model?.BeginSave();
}
