/*
 * Code-behind for the categories page that turns input and visual-tree events into calls on
 * CategoriesPageViewModel. Key presses and dismiss clicks go to whichever dialog is open, checked
 * in a fixed order: category editor, then archive, then brand. With no dialog open they become
 * page shortcuts. Model events pull focus into dialogs or the find box. Property changes keep the
 * optional tax column in step with ShowsTaxRate. PageHooks loads data on the first attach only,
 * drops the model subscriptions on detach and restores them on each later attach.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Categories;

/// <summary>
/// Inventory → Categories. A searchable category list; the optional TAX RATE
/// column follows the model's tax-rate setting. Categories, brands and the
/// archive step each have their own dialog.
/// </summary>
public sealed partial class CategoriesPageView : UserControl, IPageViewLifecycle
{
    private readonly CategoriesPageViewModel model;
    private readonly BrarivanTableColumn taxColumn;
    /// <summary>
    /// Set on the first visual-tree attach and never cleared, so later attaches can tell they are
    /// repeats.
    /// </summary>
    private bool attached;
    /// <summary>
    /// Read and cleared by PointerWasOnButton, so a stored value affects at most one row
    /// invocation; every key press also clears it.
    /// </summary>
    private bool pressedOnButton;

    /// <summary>
    /// Preferred insert position of the tax column, clamped to the current column count: with no
    /// columns it is inserted at 0.
    /// </summary>
    private const int TaxColumnIndex = 1;

    public void OnPageShown(bool firstTime)
    {
        // The first showing is skipped because the first attach already posts focus to the find
        // box; an open dialog keeps its own focus.
        if (firstTime || model.IsEditorOpen || model.IsArchiveOpen || model.IsBrandOpen)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Background);
    }

    public void OnPageHidden()
    {
    }

    /// <summary>
    /// Runs on every model property change; SyncTaxColumn checks the column's current state first,
    /// so repeat calls change nothing.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => SyncTaxColumn();

    private void SyncTaxColumn()
    {
        bool visible = model.ShowsTaxRate;
        // This local shadows the field of the same name and only means the column is in the table.
        // If ShowsTaxRate is true and the column is missing, it is inserted; if false and present,
        // it is removed.
        bool attached = CategoriesTable.Columns.Contains(taxColumn);
        if (visible && !attached)
        {
            CategoriesTable.Columns.Insert(Math.Min(TaxColumnIndex, CategoriesTable.Columns.Count), taxColumn);
        }
        else if (!visible && attached)
        {
            CategoriesTable.Columns.Remove(taxColumn);
        }
    }

    private void OnCategoryInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is CategoryRowViewModel row && !PointerWasOnButton())
        {
            model.BeginEditCategory(row.Uid);
        }
    }

    private void OnBrandInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is BrandRowViewModel row && !PointerWasOnButton())
        {
            model.BeginEditBrand(row.Uid);
        }
    }

    private bool PointerWasOnButton()
    {
        // Returns the flag and resets it in one step, so a row invocation that follows a button
        // press is ignored only once.
        bool onButton = pressedOnButton;
        pressedOnButton = false;
        return onButton;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        pressedOnButton = false;
        bool plainEnter = e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter;
        // Open dialogs take priority in this order, and only the first open one receives the key.
        // Page shortcuts run only when no dialog is open.
        if (model.IsEditorOpen)
        {
            if (model.PageKeys.Matches(Application.Sales.SalesCommand.Save, e))
            {
                e.Handled = true;
                ViewTasks.Observe(model.SaveCategoryAsync());
            }
        }
        else if (model.IsArchiveOpen)
        {
            if (model.PageKeys.Matches(Application.Sales.SalesCommand.Confirm, e))
            {
                e.Handled = true;
                ViewTasks.Observe(model.MoveAndArchiveAsync());
            }
        }
        else if (model.IsBrandOpen)
        {
            if (model.PageKeys.Matches(Application.Sales.SalesCommand.Confirm, e))
            {
                e.Handled = true;
                // Confirm saves the brand with true, while a plain Enter outside a button saves
                // with false. Enter on a button is left unhandled for the button itself.
                ViewTasks.Observe(model.SaveBrandAsync(true));
            }
            else if (plainEnter && !IsOnButton(e.Source))
            {
                e.Handled = true;
                ViewTasks.Observe(model.SaveBrandAsync(false));
            }
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.FocusFind, e))
        {
            e.Handled = true;
            FindBox.FocusInput();
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.New, e) && model.CanManage)
        {
            e.Handled = true;
            model.BeginNewCategory();
        }
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        if (model.IsEditorOpen)
        {
            model.CloseEditor();
        }
        else if (model.IsArchiveOpen)
        {
            model.CloseArchiveDialog();
        }
        else
        {
            model.CloseBrandDialog();
        }
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e) => ViewTasks.Observe(model.SearchAsync());

    private void OnAddCategory(object? sender, RoutedEventArgs e) => model.BeginNewCategory();

    private void OnAddBrand(object? sender, RoutedEventArgs e) => model.BeginNewBrand();

    private void OnArchiveCancel(object? sender, RoutedEventArgs e) => model.CloseArchiveDialog();

    private void OnMoveAndArchive(object? sender, RoutedEventArgs e) => ViewTasks.Observe(model.MoveAndArchiveAsync());

    private void OnEditorOpened(object? sender, EventArgs e) => CategoryEditor.FocusName();

    private void OnBrandOpened(object? sender, EventArgs e) => BrandEditor.FocusName();

    private void OnArchiveOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(FocusArchiveDialog, DispatcherPriority.Loaded);

    private void OnFindFocusRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Loaded);

    /// <summary>
    /// Static forwarder that lets the nested PageHooks hand tasks to ViewTasks.
    /// </summary>
    internal static void Observe(Task running) => ViewTasks.Observe(running);

    private sealed class PageHooks
    {
        public CategoriesPageViewModel model;

        public CategoriesPageView view;

        internal void OnFindTextChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs change)
        {
            // Runs only when the find text becomes empty while a search is active. It then clears
            // SearchText and searches again, so the full list comes back without an explicit
            // commit.
            if (change.Property == global::TalroVia.Presentation.Views.SearchField.TextProperty && string.IsNullOrEmpty(change.GetNewValue<string>()) && model.IsSearching)
            {
                model.SearchText = string.Empty;
                CategoriesPageView.Observe(model.SearchAsync());
            }
        }

        internal void OnAttached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // Re-attaching the view must not reload data or post focus again; the flag is never
            // reset on detach. The model events dropped on detach are restored here.
            if (view.attached)
            {
                model.PropertyChanged += view.OnModelChanged;
                model.EditorOpened += view.OnEditorOpened;
                model.BrandOpened += view.OnBrandOpened;
                model.ArchiveOpened += view.OnArchiveOpened;
                model.FindFocusRequested += view.OnFindFocusRequested;
                // Model changes made while detached raised no handler, so the tax column is
                // resynced once the handlers are back.
                view.SyncTaxColumn();
                return;
            }
            view.attached = true;
            // The flag is set before loading starts, so any attach after this one takes the branch
            // above instead of loading again.
            CategoriesPageView.Observe(model.LoadAsync());
            global::Avalonia.Threading.Dispatcher.UIThread.Post(FocusFind, global::Avalonia.Threading.DispatcherPriority.Background);
        }

        internal void FocusFind()
        {
            view.FindBox.FocusInput();
        }

        /// <summary>
        /// Unsubscribes every model event while the view is detached; the next attach subscribes
        /// them again, so the model stays usable.
        /// </summary>
        internal void OnDetached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // These five removals mirror the five additions in OnAttached; a handler added there
            // but not removed here would be subscribed twice after the next attach.
            model.PropertyChanged -= view.OnModelChanged;
            model.EditorOpened -= view.OnEditorOpened;
            model.BrandOpened -= view.OnBrandOpened;
            model.ArchiveOpened -= view.OnArchiveOpened;
            model.FindFocusRequested -= view.OnFindFocusRequested;
        }
    }
}
