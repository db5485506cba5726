using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Navigation;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;
using InputKeyModifiers = Avalonia.Input.KeyModifiers;

namespace TalroVia.Presentation.Categories;

/// <summary>The catalogue's category tree and brand list: browse, search, edit, archive and restore.
/// Decides nothing; touches no database.</summary>
public sealed partial class CategoriesPageView : UserControl, IPageViewLifecycle
{
    private const int TaxColumnIndex = 1;

    private readonly CategoriesPageViewModel model;
    private readonly BrarivanTableColumn taxColumn;
    private bool attached;
    private bool pressedOnButton;

    public CategoriesPageView(CategoriesPageViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        InitializeComponent();
        this.model = model;
        DataContext = model;
        // Held in a field so the same column instance can be inserted again after it has been
        // removed from the table.
        taxColumn = TaxColumn;
        SyncTaxColumn();

        model.PropertyChanged += OnModelChanged;
        CategoriesTable.ItemInvoked += OnCategoryInvoked;
        BrandsTable.ItemInvoked += OnBrandInvoked;
        // Direct covers a click raised on the page itself; Bubble covers the clicks from the
        // buttons inside the rows.
        AddHandler(Button.ClickEvent, OnRowButtonClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel lets the page see shortcut keys before the focused control can handle them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);

        // Clearing the box runs the plain list the moment the user clears it.
        FindBox.PropertyChanged += (_, change) =>
        {
            // Only while a search is active, so clearing a box that was already showing the plain
            // list does not reload it.
            if (change.Property == SearchField.TextProperty
                && string.IsNullOrEmpty(change.GetNewValue<string>()) && model.IsSearching)
            {
                model.SearchText = string.Empty;
                Observe(model.SearchAsync());
            }
        };

        model.EditorOpened += OnEditorOpened;
        model.BrandOpened += OnBrandOpened;
        model.ArchiveOpened += OnArchiveOpened;
        model.FindFocusRequested += OnFindFocusRequested;

        AttachedToVisualTree += (_, _) =>
        {
            // Loading and the first focus run only on the first attach; later showings go through
            // OnPageShown.
            if (attached)
            {
                // A cached page shown again: hook the events dropped on detach and catch up.
                model.PropertyChanged += OnModelChanged;
                model.EditorOpened += OnEditorOpened;
                model.BrandOpened += OnBrandOpened;
                model.ArchiveOpened += OnArchiveOpened;
                model.FindFocusRequested += OnFindFocusRequested;
                SyncTaxColumn();
                return;
            }

            attached = true;
            Observe(model.LoadAsync());

            // Land on the filter after the page is laid out.
            Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Background);
        };

        // The reverse of attaching: the model's events hold this view, so unhook them; a later attach
        // hooks them again.
        DetachedFromVisualTree += (_, _) =>
        {
            model.PropertyChanged -= OnModelChanged;
            model.EditorOpened -= OnEditorOpened;
            model.BrandOpened -= OnBrandOpened;
            model.ArchiveOpened -= OnArchiveOpened;
            model.FindFocusRequested -= OnFindFocusRequested;
        };
    }

    public void OnPageShown(bool firstTime)
    {
        // Re-opening the page lands on the filter; the first showing is handled on attach. An open
        // dialog owns the keyboard.
        if (firstTime || model.IsEditorOpen || model.IsArchiveOpen || model.IsBrandOpen)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Background);
    }

    /// <summary>Nothing here carries in-progress input worth holding.</summary>
    public void OnPageHidden()
    {
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        SyncTaxColumn();
    }

    /// <summary>Keeps the optional TAX column in step with the setting.</summary>
    private void SyncTaxColumn()
    {
        bool shows = model.ShowsTaxRate;
        bool listed = CategoriesTable.Columns.Contains(taxColumn);

        if (shows && !listed)
        {
            // Clamped so the insert stays in range while the table has fewer columns than the
            // index; with no columns it goes in at 0.
            CategoriesTable.Columns.Insert(Math.Min(TaxColumnIndex, CategoriesTable.Columns.Count), taxColumn);
        }
        else if (!shows && listed)
        {
            CategoriesTable.Columns.Remove(taxColumn);
        }
    }

    /// <summary>Opens the row, unless the press landed on one of the row's own buttons.</summary>
    private void OnCategoryInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // A row button's click also arrives here as an invocation, which the pointer check filters
        // out.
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

    /// <summary>Remembers a press on a row's own button, which arrives afterwards as the row's
    /// invocation too.</summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Runs on the tunnel, before the row sees the press. Only buttons tagged with a row view
        // model count, so other buttons inside a row still let the row open.
        pressedOnButton = e.Source is Visual visual
            && visual.FindAncestorOfType<Button>(includeSelf: true)?.Tag is CategoryRowViewModel or BrandRowViewModel;
    }

    private bool PointerWasOnButton()
    {
        // Read-and-clear: each press suppresses at most one invocation, so a stale flag cannot
        // swallow a later click or key on the row.
        bool onButton = pressedOnButton;
        pressedOnButton = false;
        return onButton;
    }

    private void OnRowButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Button { Tag: { } tag } button)
        {
            return;
        }

        // The twisty expands a row; on the archived header it toggles the archived section.
        if (button.Classes.Contains("twisty"))
        {
            // A twisty whose tag is not a category row falls through to the checks below.
            if (tag is CategoryRowViewModel row)
            {
                e.Handled = true;
                if (row.Kind == CategoryRowKind.ArchivedHeader)
                {
                    model.ToggleArchived();
                }
                else
                {
                    model.ToggleExpanded(row.Uid);
                }

                return;
            }
        }

        if (button.Classes.Contains("count-link"))
        {
            e.Handled = true;
            if (tag is CategoryRowViewModel { } category)
            {
                model.OpenProducts(category);
            }
            else if (tag is BrandRowViewModel brand)
            {
                model.OpenProducts(brand);
            }

            return;
        }

        // Archived rows carry a restore affordance instead of open/move controls.
        if (button.Classes.Contains("restore"))
        {
            e.Handled = true;
            if (tag is CategoryRowViewModel archivedCategory)
            {
                Observe(model.RestoreCategoryAsync(archivedCategory.Uid));
            }
            else if (tag is BrandRowViewModel archivedBrand)
            {
                Observe(model.RestoreBrandAsync(archivedBrand.Uid));
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // A key press starts fresh, so a row invoked from the keyboard is never mistaken for an
        // earlier button press.
        pressedOnButton = false;
        bool plain = e.KeyModifiers == InputKeyModifiers.None;
        bool enter = e.Key == Key.Enter;

        // Dialogs are checked in this order, and each open one claims the keyboard and returns, so
        // page shortcuts never fire behind a dialog.
        if (model.IsEditorOpen)
        {
            // Escape closes the editor, asking first over a typed name; over that question it keeps editing.
            if (plain && e.Key == Key.Escape)
            {
                e.Handled = true;
                if (model.LeaveQuestion.IsOpen) model.LeaveQuestion.Dismiss();
                else model.RequestCloseEditor();
            }
            // The page's save-and-add key saves and opens the next new category, as in the brand editor.
            else if (model.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e))
            {
                e.Handled = true;
                Observe(model.SaveCategoryAsync(another: true));
            }
            else if (model.PageKeys.Matches(SalesCommand.PageSave, e))
            {
                e.Handled = true;
                Observe(model.SaveCategoryAsync());
            }

            return;
        }

        if (model.IsArchiveOpen)
        {
            if (model.PageKeys.Matches(SalesCommand.PageSave, e))
            {
                e.Handled = true;
                Observe(model.MoveAndArchiveAsync());
            }

            return;
        }

        if (model.IsBrandOpen)
        {
            // The page's confirm key saves; a plain Enter saves too, unless focus is on a button,
            // which presses itself on Enter instead.
            if (model.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e))
            {
                e.Handled = true;
                Observe(model.SaveBrandAsync(true));
            }
            else if (model.PageKeys.Matches(SalesCommand.PageSave, e) || (plain && enter && !IsOnButton(e.Source)))
            {
                e.Handled = true;
                Observe(model.SaveBrandAsync(false));
            }

            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            e.Handled = true;
            FindBox.FocusInput();
        }
        else if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanManage)
        {
            e.Handled = true;
            model.BeginNewCategory();
        }
    }

    /// <summary>True when the source is a <see cref="Button"/> or sits inside one.</summary>
    private static bool IsOnButton(object? source)
    {
        return source is Visual visual && visual.FindAncestorOfType<Button>(includeSelf: true) is not null;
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

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        Observe(model.SearchAsync());
    }

    private void OnAddCategory(object? sender, RoutedEventArgs e)
    {
        model.BeginNewCategory();
    }

    private void OnAddBrand(object? sender, RoutedEventArgs e)
    {
        model.BeginNewBrand();
    }

    private void OnArchiveCancel(object? sender, RoutedEventArgs e)
    {
        model.CloseArchiveDialog();
    }

    private void OnMoveAndArchive(object? sender, RoutedEventArgs e)
    {
        Observe(model.MoveAndArchiveAsync());
    }

    private void OnEditorOpened(object? sender, EventArgs e)
    {
        CategoryEditor.FocusName();
    }

    private void OnBrandOpened(object? sender, EventArgs e)
    {
        BrandEditor.FocusName();
    }

    private void OnArchiveOpened(object? sender, EventArgs e)
    {
        // Posted instead of run at once, so the dialog that just opened can take the focus.
        Dispatcher.UIThread.Post(() => MoveBox.Focus(), DispatcherPriority.Loaded);
    }

    private void OnFindFocusRequested(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() => FindBox.FocusInput(), DispatcherPriority.Loaded);
    }

    /// <summary>Reports a failure the model could not put on the page, instead of losing it.</summary>
    internal static void Observe(Task running)
    {
        ViewTasks.Observe(running);
    }
}
